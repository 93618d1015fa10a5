// Stands in for the Windows Runtime types the app names (Windows only): Windows.System.VirtualKey
// and the delegate of WinRT events, Windows.Foundation.TypedEventHandler.
namespace Windows.System
{
    public enum VirtualKey
    {
        Enter = 13
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
