/*
 * Holds one player's planned activities for a round, editable only while the plan is in Planning
 * status. Add and Remove both go through EnsureOpen, so Confirm freezes the list, while each
 * activity's Status and Reason stay settable for processing. FirstPending and ActivityOf scan in
 * insertion order, so the order of Add calls is the order activities are found.
 */
namespace Terrain.Core;

public sealed class PlannedActivity
{
    public required string Id { get; init; }
    public required int RoundId { get; init; }
    public required int PlayerIndex { get; init; }
    public required int UnitId { get; init; }
    public required ActivityKind Kind { get; init; }
    public int? TargetUnitId { get; init; }
    public HexCoord? Hex { get; init; }
    public string? TypeId { get; init; }
    public int? Slot { get; init; }
    public string? Reason { get; set; }
    /// <summary>
    /// Derived from Kind, so only Build counts as construction and every other kind is an order.
    /// </summary>
    public ActivityType Type => Kind == ActivityKind.Build ? ActivityType.Build : ActivityType.Order;

    /// <summary>Error code for an activity that lacks a parameter its kind requires; null if the activity is complete.</summary>
    public string? StructureError() => Kind switch
    {
        ActivityKind.Move or ActivityKind.LayMine or ActivityKind.DefuseMine
            or ActivityKind.DemolishBridge or ActivityKind.RepairBridge => Hex is null ? "error.plan_missing_parameter" : null,
        ActivityKind.Attack or ActivityKind.RepairOther => TargetUnitId is null ? "error.plan_missing_parameter" : null,
        ActivityKind.Build => string.IsNullOrEmpty(TypeId) ? "error.plan_missing_parameter" : null,
        _ => null,
    };

    /// <summary>
    /// New activities start Pending, which is what FirstPending looks for.
    /// </summary>
    public ExecutionStatus Status { get; set; } = ExecutionStatus.Pending;
}

public sealed class PlayerPlan
{
    public int RoundId { get; }
    public int PlayerIndex { get; }
    public string TeamId { get; }
    public PlanStatus Status { get; private set; }
    private readonly List<PlannedActivity> _activities = new();
    /// <summary>
    /// Only ever incremented, so ids stay unique within the plan even after Remove.
    /// </summary>
    private int _nextActivity = 1;

    public PlayerPlan(int roundId, int playerIndex, string teamId)
    { RoundId = roundId; PlayerIndex = playerIndex; TeamId = teamId; Status = PlanStatus.Planning; }

    public IReadOnlyList<PlannedActivity> Activities => _activities;

    /// <summary>The unit's one order (activities other than construction).</summary>
    public PlannedActivity? ActivityOf(int unitId) => _activities.FirstOrDefault(a => a.UnitId == unitId && a.Kind != ActivityKind.Build);

    private void EnsureOpen()
    { if (Status != PlanStatus.Planning) throw new InvalidOperationException("A confirmed plan cannot be changed."); }

    public PlannedActivity Add(ActivityKind kind, int unitId, int? targetUnitId = null, HexCoord? hex = null, string? typeId = null, int? slot = null)
    {
        EnsureOpen();
        // A non-build activity replaces the unit's current order, except that an Attack keeps
        // earlier attacks. Example: the unit has Move, Attack 1 removes Move, Attack 2 keeps
        // Attack 1, and a later Move removes both attacks. Builds never replace anything.
        if (kind != ActivityKind.Build) _activities.RemoveAll(a => a.UnitId == unitId && a.Kind != ActivityKind.Build && (kind != ActivityKind.Attack || a.Kind != ActivityKind.Attack));
        var activity = new PlannedActivity
        {
            Id = $"r{RoundId}_p{PlayerIndex}_a{_nextActivity++}", RoundId = RoundId, PlayerIndex = PlayerIndex,
            UnitId = unitId, Kind = kind, TargetUnitId = targetUnitId, Hex = hex, TypeId = typeId, Slot = slot,
        };
        _activities.Add(activity);
        return activity;
    }

    /// <summary>Cancels one activity (allowed until confirmation).</summary>
    public bool Remove(string activityId)
    {
        EnsureOpen();
        return _activities.RemoveAll(a => a.Id == activityId) > 0;
    }

    public void Confirm() { EnsureOpen(); Status = PlanStatus.Confirmed; }
    /// <summary>
    /// Unlike Confirm, this does not check the current status.
    /// </summary>
    public void MarkProcessed() => Status = PlanStatus.Processed;
    public PlannedActivity? FirstPending() => _activities.FirstOrDefault(a => a.Status == ExecutionStatus.Pending);
}
