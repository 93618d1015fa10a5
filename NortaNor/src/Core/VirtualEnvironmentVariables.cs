/*
 * Holds process-wide mutable flags; Updater raises and clears IsPendingUpdate.
 */
namespace NortaNor.Core
{
    public static class VirtualEnvironmentVariables
    {
        public static bool IsDevelopment = false;
        public static bool IsPendingUpdate = false;
    }
}
