/*
 * Maps each command record to exactly one GameEngine call by its runtime type, copying the
 * record's fields into that call's arguments and returning the engine's ActionResult unchanged.
 */
using System;

namespace Terrain.Core.Ai;

public static class AiCommandExecutor
{
    /// <summary>
    /// The arms are checked in order; a null command or any other AiCommand subtype matches no
    /// typed arm and falls to the discard, which throws, so each new record needs its own arm.
    /// </summary>
    public static ActionResult Execute(GameEngine engine, AiCommand command) => command switch
    {
        MoveCommand m => engine.Move(m.UnitId, m.Destination),
        AttackCommand a => engine.Attack(a.AttackerId, a.TargetId),
        RepairSelfCommand r => engine.RepairSelf(r.UnitId),
        RepairOtherCommand r => engine.RepairOther(r.EngineerId, r.TargetId),
        BuildCommand b => engine.Build(b.BuildingId, b.TypeId, b.Slot),
        DefuseMineCommand d => engine.DefuseMine(d.EngineerId, d.Hex),
        LayMineCommand l => engine.LayMine(l.EngineerId, l.Hex),
        ScanMinesCommand s => engine.ScanMines(s.EngineerId),
        BridgeCommand b => engine.ChangeBridge(b.EngineerId, b.Hex, b.Destroy),
        _ => throw new ArgumentOutOfRangeException(nameof(command)),
    };
}
