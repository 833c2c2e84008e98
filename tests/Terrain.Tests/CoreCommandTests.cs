/*
 * Each command kind through GameEngine on a small MapDraft board with units placed where the rules
 * under test need them: what it changes, and the refusal of a forbidden one.
 */
using Terrain.Core;
using Xunit;

namespace Terrain.Tests;

/// <summary>
/// A 12 x 12 meadow from MapDraft: headquarters at (6,2) for Ukraine (id 1) and (6,9) for Russia
/// (id 2), a Ukrainian factory at (2,2) (id 3) and depot at (9,3) (id 4), a river on row 6 from
/// column 0 to 5 with a bridge at (3,6), and a Russian infantry far off at (1,10).
/// </summary>
internal static class CoreBoard
{
    /// <summary>
    /// Builds the board afresh for each test, with every seat human. The given units are placed
    /// before the mines, and the Russian infantry at (1,10) is appended to every unit list, so
    /// Russia always holds a unit somewhere.
    /// </summary>
    public static GameEngine Create(IEnumerable<MapMine> mines, params MapUnit[] units)
    {
        var draft = MapDraft.Create("board", "Board", 12, 12);
        draft.PlaceBuilding(new MapBuilding(BuildingType.Factory, 2, 2, 0));
        draft.PlaceBuilding(new MapBuilding(BuildingType.Depot, 9, 3, 0));
        draft.Paint(draft.Rect(0, 6, 5, 6), TerrainType.River, null);
        draft.Paint([(3, 6)], TerrainType.Bridge, null);
        // PlaceUnit looks unit types up by id in this catalog.
        var catalog = UnitCatalog.All.ToDictionary(t => t.Id);
        foreach (var unit in units.Append(new MapUnit("ru_infantry", 1, 10, 1))) draft.PlaceUnit(unit, catalog);
        foreach (var mine in mines) draft.PlaceMine(mine);
        var map = draft.ToMap();
        return new GameEngine(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList(), UnitCatalog.All);
    }

    /// <summary>
    /// The same board without mines.
    /// </summary>
    public static GameEngine Create(params MapUnit[] units) => Create([], units);

    /// <summary>
    /// The last argument is the player index: 0 for Ukraine here, 1 for Russia in Ru and in the
    /// appended infantry.
    /// </summary>
    public static MapUnit Ua(string type, int col, int row) => new(type, col, row, 0);
    public static MapUnit Ru(string type, int col, int row) => new(type, col, row, 1);
    public static HexCoord H(int col, int row) => HexCoord.FromOffset(col, row);
    /// <summary>
    /// Single throws when no unit or more than one unit stands on the hex, so each test places at
    /// most one unit per hex it reads this way.
    /// </summary>
    public static UnitState At(this GameEngine engine, int col, int row) => engine.AllUnits().Single(u => u.Position == H(col, row));

    /// <summary>Ends turns until the given player holds the given phase.</summary>
    public static void Until(this GameEngine engine, GamePhase phase, int player)
    {
        // The loop always calls EndTurn at least once, so asking for the phase and player already
        // current waits a full round of four turns. The order is (0, Movement), (1, Movement), (0,
        // Action), (1, Action), then the next round.
        do engine.EndTurn(); while (engine.Phase != phase || engine.CurrentPlayer.Index != player);
    }
}

/// <summary>
/// Each test starts in player 0's movement phase of round 1 and steps the engine forward with
/// EndTurn or Until.
/// </summary>
public class CoreCommandTests
{
    [Fact]
    public void MoveSpendsPointsAndStopsInABuilding()
    {
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_infantry", 5, 4));
        var infantry = engine.At(5, 4);
        // The game starts in Ukraine's movement phase, so the Russian unit is refused on the next
        // line.
        Assert.Equal("error.out_of_reach", engine.Move(infantry.Id, CoreBoard.H(0, 11)).Error);
        Assert.Equal("error.cannot_move", engine.Move(engine.At(1, 10).Id, CoreBoard.H(1, 9)).Error);

        var step = engine.Move(infantry.Id, CoreBoard.H(5, 3));
        Assert.True(step.Ok);
        Assert.Equal([CoreBoard.H(5, 4), CoreBoard.H(5, 3)], Assert.IsType<UnitMovedEvent>(Assert.Single(step.Events)).Path);
        // A partial move leaves points and does not yet mark the unit as moved.
        Assert.Equal(3, infantry.MovePointsLeft);
        Assert.False(infantry.HasMoved);
        // (6,2) is the Ukrainian headquarters; entering a building ends the move at once and puts
        // the unit in slot 0.
        Assert.True(engine.Move(infantry.Id, CoreBoard.H(6, 2)).Ok);
        Assert.True(infantry.HasMoved);
        Assert.Equal(0, infantry.Slot);
        Assert.Equal("error.cannot_move", engine.Move(infantry.Id, CoreBoard.H(5, 3)).Error);
    }

    [Fact]
    public void AttackDealsThePreviewAndDrawsACounterOnlyAtCloseRange()
    {
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_t64bv", 5, 4), CoreBoard.Ru("ru_t72b3", 6, 4),
            CoreBoard.Ua("ua_m777", 7, 4), CoreBoard.Ua("ua_m777", 5, 1));
        var (tank, target, near, far) = (engine.At(5, 4), engine.At(6, 4), engine.At(7, 4), engine.At(5, 1));
        // Attacks are refused in the movement phase; Until reaches Ukraine's action phase with two
        // EndTurns.
        Assert.Equal("error.cannot_act", engine.Attack(tank.Id, target.Id).Error);
        engine.Until(GamePhase.Action, 0);

        // Pierce 55 - 25 and blast 20 - 15 each way on open meadow.
        var hit = engine.Attack(tank.Id, target.Id);
        Assert.Equal(2, hit.Events.OfType<AttackEvent>().Count());
        // Both sides lose 30 + 5 = 35, so 100 becomes 65, and the two events are the attack and
        // the counter.
        Assert.Equal((65, 65), (target.Health, tank.Health));
        // A second attack in the same action phase is refused.
        Assert.Equal("error.cannot_act", engine.Attack(tank.Id, target.Id).Error);
        // The adjacent howitzer may not target the tank next to it.
        Assert.Equal("error.invalid_target", engine.Attack(near.Id, target.Id).Error);
        // The howitzer fires from three hexes: blast 60 - 15, and nothing comes back.
        Assert.Single(engine.Attack(far.Id, target.Id).Events);
        // The target drops from 65 to 65 - 45 = 20.
        Assert.Equal((20, 60), (target.Health, far.Health));
    }

    [Fact]
    public void MinesDamageAndEngineersOrBuildingsRepair()
    {
        var engine = CoreBoard.Create([new MapMine(9, 4, 1), new MapMine(10, 4, 1)],
            CoreBoard.Ua("ua_t64bv", 9, 5), CoreBoard.Ua("ua_hmmwv", 10, 5), CoreBoard.Ua("ua_engineers", 8, 5));
        var (tank, jeep, engineer) = (engine.At(9, 5), engine.At(10, 5), engine.At(8, 5));
        // Both hidden mines cut the moves short: 45 - 15 blast on the tank, 20 - 10 and 45 - 5 on the jeep.
        Assert.Contains(engine.Move(tank.Id, CoreBoard.H(9, 4)).Events, e => e is MineExplodedEvent { Damage: 30 });
        engine.Move(jeep.Id, CoreBoard.H(10, 4));
        // Both mines went off, so none are left on the board.
        Assert.Equal((70, 20, 0), (tank.Health, jeep.Health, engine.Mines.Count));
        engine.Until(GamePhase.Action, 0);

        // The jeep stands on open ground at (10,4) and may not repair itself there.
        Assert.Equal("error.cannot_repair", engine.RepairSelf(jeep.Id).Error);
        Assert.True(engine.RepairOther(engineer.Id, tank.Id).Ok);
        // The budget is still the starting 800 (1150 - 350, see the last test), so the engineer's
        // repair costs nothing.
        Assert.Equal((100, 800), (tank.Health, engine.Players[0].Budget));
        Assert.Equal("error.cannot_repair", engine.RepairOther(engineer.Id, jeep.Id).Error);

        engine.Until(GamePhase.Movement, 0);
        // (9,3) is the Ukrainian depot, where the jeep can repair itself two turns later.
        Assert.True(engine.Move(jeep.Id, CoreBoard.H(9, 3)).Ok);
        engine.Until(GamePhase.Action, 0);
        var budget = engine.Players[0].Budget;
        Assert.True(engine.RepairSelf(jeep.Id).Ok);
        // Repair in the depot costs 54 from the budget.
        Assert.Equal((70, budget - 54), (jeep.Health, engine.Players[0].Budget));
        Assert.Equal("error.cannot_repair", engine.RepairSelf(tank.Id).Error);
    }

    [Fact]
    public void BuildPaysFromTheBudgetIntoAFreeSlot()
    {
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_infantry", 5, 4));
        // Building is refused in the movement phase; 3 is the factory's building id.
        Assert.Equal("error.cannot_build", engine.Build(3, "ua_infantry").Error);
        engine.Until(GamePhase.Action, 0);

        var built = engine.Build(3, "ua_leopard2a6");
        var unit = engine.FindUnit(Assert.IsType<UnitBuiltEvent>(Assert.Single(built.Events)).UnitId)!;
        // No income is paid before round 2, so the Leopard cost 800 - 200 = 600, and the new unit
        // cannot act in the turn it is built.
        Assert.Equal((CoreBoard.H(2, 2), 0, true, 200), (unit.Position, unit.Slot, unit.HasActed, engine.Players[0].Budget));
        Assert.Equal("error.no_budget", engine.Build(3, "ua_t64bv").Error);
        Assert.Equal("error.cannot_build", engine.Build(3, "ru_infantry").Error);
        // Building id 1 is the headquarters, which does not take this order.
        Assert.Equal("error.cannot_build", engine.Build(1, "ua_infantry").Error);
        Assert.Equal("error.slot_taken", engine.Build(3, "ua_infantry", 0).Error);
        // Slot 3 is free, so naming it explicitly succeeds.
        Assert.True(engine.Build(3, "ua_infantry", 3).Ok);
        Assert.Equal(3, engine.UnitsAt(CoreBoard.H(2, 2)).Last().Slot);
    }

    [Fact]
    public void EngineersLayScanDefuseMinesAndChangeBridges()
    {
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_engineers", 4, 4), CoreBoard.Ua("ua_engineers", 3, 5), CoreBoard.Ru("ru_engineers", 5, 5));
        var (layer, sapper, enemy) = (engine.At(4, 4), engine.At(3, 5), engine.At(5, 5));
        var bridge = CoreBoard.H(3, 6);
        engine.Until(GamePhase.Action, 0);

        Assert.True(engine.LayMine(layer.Id, CoreBoard.H(5, 4)).Ok);
        var mine = engine.MineAt(CoreBoard.H(5, 4))!;
        // The Ukrainian mine is hidden from player 1, and the layer holds no mines after laying
        // it.
        Assert.Equal((0, 0, false), (mine.Owner, layer.Mines, engine.IsMineVisible(mine, 1)));
        Assert.Equal("error.cannot_work", engine.LayMine(layer.Id, CoreBoard.H(3, 4)).Error);
        Assert.True(engine.DemolishBridge(sapper.Id, bridge).Ok);
        // A demolished bridge costs int.MaxValue to enter, which makes the river hex impassable.
        Assert.Equal(int.MaxValue, engine.CostToEnterHex(layer.Type, bridge));
        Assert.Equal("error.cannot_work", engine.RepairBridge(sapper.Id, bridge).Error);

        // One EndTurn passes from Ukraine's action phase to Russia's.
        engine.EndTurn();
        // The Russian engineer cannot defuse a mine it has not yet revealed.
        Assert.Equal("error.cannot_work", engine.DefuseMine(enemy.Id, mine.Position).Error);
        Assert.Contains(mine.Position, Assert.IsType<MinesRevealedEvent>(Assert.Single(engine.ScanMines(enemy.Id).Events)).Hexes);
        Assert.True(engine.IsMineVisible(mine, 1));

        engine.Until(GamePhase.Action, 0);
        // The bridge is repaired in the next Ukrainian action phase, a full round later.
        Assert.True(engine.RepairBridge(sapper.Id, bridge).Ok);
        Assert.False(engine.IsBridgeDestroyed(bridge));
        engine.EndTurn();
        Assert.True(engine.DefuseMine(enemy.Id, mine.Position).Ok);
        // Defusing removes the mine, and the enemy engineer ends up holding 2 mines.
        Assert.Equal((null, 2), (engine.MineAt(mine.Position), enemy.Mines));
    }

    [Fact]
    public void UnitsBoardAndLeaveACarrier()
    {
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_kraz", 8, 8), CoreBoard.Ua("ua_infantry", 7, 8), CoreBoard.Ua("ua_t64bv", 9, 8),
            CoreBoard.Ru("ru_t72b3", 8, 11));
        var (truck, infantry, tank, enemy) = (engine.At(8, 8), engine.At(7, 8), engine.At(9, 8), engine.At(8, 11));
        // The tank cannot enter the truck's hex, so only some unit types may board it.
        Assert.Equal("error.out_of_reach", engine.Move(tank.Id, truck.Position).Error);

        Assert.Contains(new UnitLoadedEvent(infantry.Id, truck.Id), engine.Move(infantry.Id, truck.Position).Events);
        // Loaded cargo leaves engine.Units and is reached through its carrier.
        Assert.Equal((truck, false), (infantry.Carrier, engine.Units.Contains(infantry)));
        Assert.True(engine.Move(truck.Id, CoreBoard.H(8, 10)).Ok);
        // The cargo's position follows the truck.
        Assert.Equal(CoreBoard.H(8, 10), infantry.Position);
        // Cargo is hit only through its carrier.
        engine.Until(GamePhase.Action, 1);
        Assert.Equal("error.invalid_target", engine.Attack(enemy.Id, infantry.Id).Error);

        engine.Until(GamePhase.Movement, 0);
        Assert.True(engine.Move(infantry.Id, CoreBoard.H(7, 10)).Ok);
        // Unloading returns the infantry to Units and empties the truck.
        Assert.Equal((null, true, 0), (infantry.Carrier, engine.Units.Contains(infantry), truck.Cargo.Count));
    }

    [Fact]
    public void EndTurnRunsThePhasesPaysIncomeAndSettlesCaptures()
    {
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_infantry", 6, 7));
        var infantry = engine.At(6, 7);
        // Four EndTurns make one full round.
        var turns = Enumerable.Range(0, 4).Select(_ => engine.EndTurn().Events).ToList();
        Assert.Equal([new TurnChangedEvent(1, GamePhase.Movement, 1), new TurnChangedEvent(0, GamePhase.Action, 1), new TurnChangedEvent(1, GamePhase.Action, 1)],
            turns.Take(3).Select(Assert.Single));
        // The income for the new round comes before the turn change: 800 + 350 = 1150 for Ukraine
        // and 800 + 200 = 1000 for Russia.
        Assert.Equal([new BudgetCreditedEvent(0, 350), new BudgetCreditedEvent(1, 200), new TurnChangedEvent(0, GamePhase.Movement, 2)], turns[3]);
        Assert.Equal((1150, 1000), (engine.Players[0].Budget, engine.Players[1].Budget));

        Assert.True(engine.Move(infantry.Id, CoreBoard.H(6, 9)).Ok);
        engine.Until(GamePhase.Action, 1);
        // The headquarters still belongs to Russia during Russia's own action phase; the capture
        // is settled by the EndTurn that follows.
        Assert.Equal(1, engine.BuildingAt(CoreBoard.H(6, 9))!.Owner);
        var end = engine.EndTurn();
        Assert.Contains(new BuildingCapturedEvent(2, 1, 0), end.Events);
        // Losing the headquarters eliminates Russia even though its infantry at (1,10) still
        // stands.
        Assert.Contains(new PlayerEliminatedEvent(1), end.Events);
        Assert.Equal(Nation.Ukraine, engine.Winner);
        // Once a winner is set, every further EndTurn is refused.
        Assert.Equal("error.game_over", engine.EndTurn().Error);
    }
}
