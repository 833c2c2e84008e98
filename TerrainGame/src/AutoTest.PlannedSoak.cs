/*
 * Runs a soak test through the lobby: it selects the map from the command line, assigns
 * controllers, presses start and then follows the game round by round. In AI-only mode it only
 * watches, comparing the models with the shared engine after each activity phase. Otherwise it
 * plays the first side's planning with SimpleAi, sending commands one at a time and then
 * confirming the plan. Both paths collect problem strings, add those gathered in _corners, print a
 * capped sample and pass the result to Check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

/// <summary>
/// Internal test scenarios.
/// `--maps=<id>` picks the map (default "river_crossing"): for example
/// `--maps=waterfall_bay`. `--aionly` makes the game AI-only.
/// Otherwise the first side's plans are made by a simple AI, and every round the
/// models are checked against the engine.
/// </summary>
public partial class AutoTest : Node
{
    private async Task PlannedSoakAsync()
    {
        GameScreen.AnimationSpeed = 40f;
        await Frames(3);
        var mapId = Main.ArgumentValue(OS.GetCmdlineUserArgs(), "--maps") ?? "river_crossing";
        var lobby = _main.Lobby;
        lobby.SelectMap(mapId);
        var aiOnly = OS.GetCmdlineUserArgs().Contains("--aionly");
        lobby.SetController(0, aiOnly ? ControllerType.SimpleAi : ControllerType.Human);
        // The loop bound is the chosen map's player count, or 2 when the id is not in
        // MapLibrary.All; a four-player map makes sides 1 to 3 AI.
        for (var i = 1; i < (MapLibrary.All.FirstOrDefault(m => m.Id == mapId)?.Players.Count ?? 2); i++)
            lobby.SetController(i, ControllerType.SimpleAi);
        await Frames(3);
        lobby.StartButton.EmitSignal(BaseButton.SignalName.Pressed);
        if (aiOnly)
        {
            // AI-only game: step through rounds and check that the models always agree.
            await WaitUntil(() => _main.Game?.SharedEngine is not null, 90f, "the game start");
            var watched = Game!;
            WatchCornerAsync(watched);
            var seen = 0;
            var problems = new List<string>();
            // Capped at 80 passes so that a game which never produces a winner still ends.
            for (var half = 0; half < 80 && watched.SharedEngine.Winner is null; half++)
            {
                await WaitUntil(() => watched.IsExecuting || watched.IsPlanning, 300f, "an activity phase");
                await WaitUntil(() => !watched.IsExecuting, 120f, "the end of the activity phase");
                await Frames(5);
                seen = watched.SharedEngine.Round;
                // Models are compared only when no activity phase is running; a pass that ends
                // mid-execution records nothing.
                var mismatches = watched.IsExecuting ? new List<string>() : Consistency(watched, watched.SharedEngine);
                // A mismatch is checked again a second later and kept only if the same text
                // appears in both checks, which drops mismatches that clear on their own.
                if (mismatches.Count > 0)
                {
                    await Seconds(1f);
                    if (!watched.IsExecuting)
                        problems.AddRange(mismatches.Where(Consistency(watched, watched.SharedEngine).ToHashSet().Contains).Select(p => "activity: " + p));
                }
            }
            problems.AddRange(_corners);
            // Only the first 40 problems are printed, but the count in the report covers all of
            // them.
            foreach (var problem in problems.Take(40))
                GD.Print($"PROBLEM {problem}");
            Check(problems.Count == 0, $"Soak without humans ({mapId}, {seen} rounds): the models always agree with the engine ({problems.Count} problems)");
        }
        else
        {
            await WaitUntil(() => Game?.IsPlanning == true, 120f, "the first planning");
            var g = Game!;
            WatchCornerAsync(g);
            var shared = g.SharedEngine;
            var ai = new SimpleAi();
            var problems = new List<string>();
            (int round, int side) last = (-1, -1);
            for (var round = 0; round < 60 && shared.Winner is null; round++)
            {
                await WaitUntil(() => g.IsPlanning, 180f, "the next planning");
                if (shared.Winner is not null) break;
                await Frames(3);
                last = (shared.Round, g.PartForTest);
                // Messages number rounds from one, while last.round keeps the engine's zero-based
                // value for the report.
                problems.AddRange(Consistency(g, shared).Select(p => $"round {shared.Round + 1}, side {g.PartForTest}: {p}"));
                var plan = g.PlanForTest!;
                // At most 200 commands per planning; the loop stops early once the AI returns
                // null.
                for (var i = 0; i < 200; i++)
                {
                    var command = ai.NextCommand(plan.Board);
                    if (command is null) break;
                    await g.CommandForTest(command);
                }
                await Seconds(0.2f);
                await g.ConfirmPlanForTest();
            }
            await WaitUntil(() => shared.Winner is not null || !g.IsExecuting, 120f, "the end of the last activity phase");
            await Frames(5);
            // The final comparison runs only when nobody has won.
            if (shared.Winner is null)
                problems.AddRange(Consistency(g, shared).Select(p => "final: " + p));
            problems.AddRange(_corners);
            foreach (var problem in problems.Take(12))
                GD.Print($"PROBLEM {problem}");
            Check(problems.Count == 0, $"Soak ({mapId}, {last.round} rounds): the models on the map always agree with the engine ({problems.Count} problems)");
        }
    }

    /// <summary>
    /// Compares the models on the map with the engine, one text per disagreement: a unit without a
    /// model, a model standing on another hex than its unit, a visible model of a unit the engine
    /// does not have, and a model no unit keeps. A model still being animated is only checked to
    /// exist, since the animation decides where it stands.
    /// </summary>
    private static List<string> Consistency(GameScreen game, GameEngine engine)
    {
        var problems = new List<string>();
        foreach (var unit in engine.Units)
        {
            if (game.UnitNodePositionForTest(unit.Id) is not Vector3 at)
                problems.Add($"unit {unit.Id} ({unit.Type.Id}) at {unit.Position} has no model");
            // Inside a building the model stands on a ring around the centre, still within the hex.
            else if (!game.AnimatingForTest(unit.Id) && HexLayout.FromWorld(at.X, at.Z) is var shown && shown != unit.Position)
                problems.Add($"the model of unit {unit.Id} ({unit.Type.Id}) stands at {shown}, the unit at {unit.Position}");
        }
        // Cargo models are hidden, so only visible models must belong to a unit on the map.
        var units = engine.Units.Select(u => u.Id).ToHashSet();
        foreach (var id in game.UnitNodeIdsForTest.Where(game.UnitModelVisibleForTest).Where(id => !units.Contains(id)))
            problems.Add($"model {id} shows a unit the engine does not have");
        foreach (var (name, position) in game.OrphanUnitModelsForTest)
            problems.Add($"orphan model {name} at {position}");
        return problems;
    }

    /// <summary>
    /// Watches the game every frame while its screen is in the tree: a visible model on the map's
    /// corner hex (the origin, where a model stands before it is first placed) whose unit stands
    /// elsewhere is noted in _corners, once per unit. Runs beside the soak, which is why the soak
    /// does not await it.
    /// </summary>
    private async Task WatchCornerAsync(GameScreen game)
    {
        var corner = HexLayout.FromWorld(0f, 0f);
        var noted = new HashSet<int>();
        while (GodotObject.IsInstanceValid(game) && game.IsInsideTree())
        {
            foreach (var id in game.UnitNodeIdsForTest.Where(game.UnitModelVisibleForTest))
                if (game.UnitNodePositionForTest(id) is Vector3 at && HexLayout.FromWorld(at.X, at.Z) == corner
                    && game.SharedEngine.FindUnit(id) is { } unit && unit.Position != corner
                    && game.Engine.FindUnit(id)?.Position != corner && noted.Add(id))
                    _corners.Add($"round {game.SharedEngine.Round + 1}: the model of unit {id} ({unit.Type.Id}) shows in the corner at {at}");
            await Frames(1);
        }
    }
}
