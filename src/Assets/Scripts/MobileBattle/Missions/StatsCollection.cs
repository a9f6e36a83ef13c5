using System.Collections.Generic;

// The player's mission stats as the game changes them. A change is queued as a stat mod and the missions
// system applies it on its own schedule (the end of a round, or its Update), keeping the per-round,
// days and day-streak stats that go with it.
public class StatsCollection
{
    // the user's stats that the queued mods change
    private readonly Dictionary<string, MissionsSystem.UserStat> stats_;

    internal StatsCollection(Dictionary<string, MissionsSystem.UserStat> stats)
    {
        stats_ = stats;
    }

    public void Add(string name, int value)
    {
        MissionsSystem.AddStatMod(name, MissionsSystem.StatOp.Add, value);
    }

    public void Set(string name, int value)
    {
        MissionsSystem.AddStatMod(name, MissionsSystem.StatOp.Set, value);
    }
}
