/*
 * Splits players into two teams by nation and records the outcome of each executed activity. From
 * sorts the nation groups by key, so the lower nation key always becomes team_a. For nations
 * [2,1,2,1] the groups are {1,3} and {0,2}, and TeamA is [1,3].
 */
namespace Terrain.Core;

/// <param name="Note">Optional report note about how the activity was carried out.</param>
public sealed record ExecutionRecord(int Order, PlannedActivity Activity, ExecutionStatus Status, string? Reason,
    IReadOnlyList<GameEvent> Events, string? Note = null);

public sealed record TeamLayout(IReadOnlyList<int> TeamA, IReadOnlyList<int> TeamB)
{
    /// <summary>
    /// Any index not in TeamA, including one outside both teams, yields team_b.
    /// </summary>
    public string TeamIdOf(int player) => TeamA.Contains(player) ? "team_a" : "team_b";

    /// <summary>Exactly two nations → two equally sized teams; anything else is an error.</summary>
    public static TeamLayout? From(IReadOnlyList<PlayerState> players, out string? error)
    {
        error = null;
        var groups = Enumerable.Range(0, players.Count).GroupBy(i => players[i].Nation).OrderBy(g => g.Key).ToList();
        if (players.Count % 2 != 0 || groups.Count != 2 || groups[0].Count() != groups[1].Count())
        {
            error = "Planned rounds need an even number of players in exactly two equally sized teams.";
            return null;
        }
        return new TeamLayout(groups[0].ToList(), groups[1].ToList());
    }
}
