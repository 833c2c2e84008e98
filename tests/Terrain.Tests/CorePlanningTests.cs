/*
 * Two-part planned rounds: PlanningScheduler runs a PlanSession per player, PlanningRound validates
 * and resolves the plans, MovementResolver settles moves that compete for a hex.
 */
using Terrain.Core;
using Terrain.Core.Ai;
using Xunit;

namespace Terrain.Tests;

public class CorePlanningTests
{
    /// <summary>
    /// Every plan in the round gets one planner that runs the given function on its session; the
    /// second argument of the planner delegate is ignored.
    /// </summary>
    static Task PlanAsync(PlanningRound round, GameEngine engine, List<PlayerConfig> configs, Func<PlanSession, Task> plan) =>
        PlanningScheduler.PlanAllAsync(round, engine, configs,
            round.Plans.Select(p => new Planner(p.PlayerIndex, PlannerKind.SimpleAi, (session, _) => plan(session))), CancellationToken.None);

    [Fact]
    public async Task TwoPartsResolveTheTeamsPlansTogether()
    {
        // Two Ukrainian players both send an infantry to (6,5); two Russians only hold the south.
        var draft = MapDraft.Create("plan", "Plan", 12, 12);
        // Two players per side give four slots, players 0 and 1 Ukrainian and players 2 and 3
        // Russian.
        draft.SetPlayers(2, 2);
        var catalog = UnitCatalog.All.ToDictionary(t => t.Id);
        foreach (var unit in new[] { new MapUnit("ua_infantry", 5, 5, 0), new MapUnit("ua_infantry", 7, 5, 1),
                     new MapUnit("ru_infantry", 1, 10, 2), new MapUnit("ru_infantry", 10, 10, 3) })
            draft.PlaceUnit(unit, catalog);
        var map = draft.ToMap();
        var configs = map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.SimpleAi)).ToList();
        var engine = new GameEngine(map, configs, UnitCatalog.All);
        var (first, second) = (engine.At(5, 5), engine.At(7, 5));

        var round = new PlanningRound(engine, 0);
        // In part 0 the first side moves while the other acts, which is why a move by player 2 is
        // refused.
        Assert.Equal([GamePhase.Movement, GamePhase.Movement, GamePhase.Action, GamePhase.Action], engine.Players.Select(p => round.PhaseOf(p.Index)));
        var wrong = round.PlanOf(2).Add(ActivityKind.Move, engine.At(1, 10).Id, hex: CoreBoard.H(1, 9));
        Assert.Equal((2, wrong.Id, "error.plan_wrong_phase"), Assert.Single(round.Validate()));
        // The wrong activity is removed so that later validation and resolution see only the plans
        // made below.
        Assert.True(round.PlanOf(2).Remove(wrong.Id));

        await PlanAsync(round, engine, configs, session =>
        {
            var unit = session.Board.Units.First(u => u.Owner == session.Player);
            // Only movement players plan, each sending its first unit to 6,5; action players plan
            // nothing.
            if (session.Phase == GamePhase.Movement) Assert.True(session.Run(new MoveCommand(unit.Id, CoreBoard.H(6, 5))).Ok);
            return Task.CompletedTask;
        });
        Assert.True(round.AllConfirmed);
        var records = round.Resolve();
        // Both moves compete for 6,5: the first record succeeds and the second is blocked, so the
        // second infantry stays at 7,5.
        Assert.Equal([ExecutionStatus.Success, ExecutionStatus.Failed], records.Select(r => r.Status));
        Assert.Equal(MovementResolver.Blocked, records[1].Reason);
        Assert.Equal((CoreBoard.H(6, 5), CoreBoard.H(7, 5)), (first.Position, second.Position));
        // A round resolves only once; a second Resolve throws.
        Assert.Throws<InvalidOperationException>(() => round.Resolve());
        round.FinishPart();

        var part = new PlanningRound(engine, 1);
        // In part 1 the sides swap, so player 2 now moves.
        Assert.Equal(GamePhase.Movement, part.PhaseOf(2));
        await PlanAsync(part, engine, configs, session => session.PlanWithAsync(new SimpleAi(), CancellationToken.None));
        Assert.Empty(part.Validate());
        // In this part only players 2 and 3 may have move activities.
        Assert.All(part.Resolve(), r => Assert.True(r.Activity.Kind != ActivityKind.Move || r.Activity.PlayerIndex >= 2));
        Assert.True(part.Finish().Ok);
        // Finishing the second part closes round 1, and the engine stands at round 2 in Movement.
        Assert.Equal((2, GamePhase.Movement), (engine.Round, engine.Phase));
    }
}
