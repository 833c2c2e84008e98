namespace Terrain.Core;

/// <summary>
/// Time and cost statistics recorded over a game. All durations are in seconds.
/// </summary>
public sealed record GameStatistics(double GameSeconds, Dictionary<int, PlayerStatistics> Players);

/// <summary>
/// One player's share of <see cref="GameStatistics"/>: turns played, time spent on them, time spent
/// thinking, token usage and answer time.
/// </summary>
public sealed record PlayerStatistics(
    int Turns,
    double TurnSeconds,
    double ThinkSeconds,
    long InputTokens = 0,
    long OutputTokens = 0,
    double AnswerSeconds = 0);

/// <summary>
/// One activity as saved. Cells are stored as <c>Col</c>/<c>Row</c>; <c>TypeId</c> and <c>Slot</c>
/// are optional details of the activity.
/// </summary>
public sealed record SavedActivity(string Kind, int UnitId, int? TargetUnitId = null, int? Col = null, int? Row = null,
    string? TypeId = null, int? Slot = null);

/// <summary>
/// One player's saved plan for a turn: which activities (in order) and whether the plan has been confirmed.
/// </summary>
public sealed record SavedPlan(int Player, bool Confirmed, List<SavedActivity> Activities);
