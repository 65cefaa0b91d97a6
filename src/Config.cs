/*
 * Declares public enums for navmesh mode, log detail and run mode, and the internal RecState enum.
 */
namespace LeMatrix
{
    public enum NavmeshMode { Surface, Local, Off }
    public enum LogDetail { Off, Info, Verbose }
    public enum RunMode { Survey, DryRun, PrepareTest, Live }

    internal enum RecState
    {
        Preparing, Prepared, Querying, Active, RestoreQuerying, Done, Cancelled
    }
}
