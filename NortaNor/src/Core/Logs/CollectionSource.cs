/*
 * Defines five named source values for use in the logging code.
 */
namespace NortaNor.Core.Logs
{
    public enum CollectionSource
    {
        Program,
        Fisal,
        Terminal,
        CardReader,
        HotelLock
    }
}
