/*
 * A process-wide shutdown flag that can only be set, never cleared; volatile so reads on any
 * thread see the set value without locking.
 */
namespace NortaNor.Core;

public static class ApplicationShutdown
{
    private static volatile bool _isShutdownRequested;

    public static bool IsShutdownRequested => _isShutdownRequested;

    public static void RequestShutdown()
    {
        _isShutdownRequested = true;
    }
}
