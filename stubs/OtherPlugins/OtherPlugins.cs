// Stand-in for the other plug-ins that LeMatrix finds by name at run time: PerfWatcher's runner
// and its Day Info panel, LethalLevelLoader's current dungeon, PathfindingLib's navmesh lock.
namespace PerfWatcher
{
    public class Runner
    {
        public static Runner I;
        public DayInfo.DayPanel Day = new DayInfo.DayPanel();
    }
}

namespace PerfWatcher.DayInfo
{
    public class DayPanel
    {
        public bool Open;
    }
}

namespace LethalLevelLoader
{
    public class ExtendedDungeonFlow
    {
        public string DungeonName { get; set; } = "";
    }

    public static class DungeonManager
    {
        public static ExtendedDungeonFlow CurrentExtendedDungeonFlow { get; set; }
    }
}

namespace PathfindingLib.API
{
    /// <summary>Writers hold the navmesh while they change it; Held counts them, Taken counts every hold.</summary>
    public static class NavMeshLock
    {
        public static int Held { get; private set; }
        public static int Taken { get; private set; }
        public static void BeginWrite() { Held++; Taken++; }
        public static void EndWrite() { Held--; }
    }
}
