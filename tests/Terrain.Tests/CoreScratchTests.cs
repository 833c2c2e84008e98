using Terrain.Core;
using Terrain.Core.Ai;
using Xunit;
using Xunit.Abstractions;

namespace Terrain.Tests;

public class CoreScratchTests(ITestOutputHelper output)
{
    [Theory]
    [MemberData(nameof(MapIds))]
    public async Task PlannedGame(string id)
    {
        var map = MapLibrary.All.Single(m => m.Id == id);
        var configs = map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.SimpleAi)).ToList();
        var engine = new GameEngine(map, configs, UnitCatalog.All);
        var ais = map.Players.Select(_ => new SimpleAi()).ToList();
        int failures = 0, moveFails = 0, ok = 0;
        var reasons = new Dictionary<string,int>();
        while (engine.Winner is null && engine.Round <= 80)
        {
            for (int part = 0; part < 2 && engine.Winner is null; part++)
            {
                engine.SetPhase(part == 0 ? GamePhase.Movement : GamePhase.Action);
                var round = new PlanningRound(engine, part);
                await PlanningScheduler.PlanAllAsync(round, engine, configs,
                    engine.Players.Where(p => !p.Eliminated).Select(p => new Planner(p.Index, PlannerKind.SimpleAi, (s, c) => s.PlanWithAsync(ais[p.Index], c))), CancellationToken.None);
                var v = round.Validate();
                if (v.Count > 0) { output.WriteLine($"validate {string.Join(",", v)}"); }
                var recs = round.Resolve();
                if (round.MovementFailure is { } mf) { moveFails++; output.WriteLine("MOVEFAIL " + mf.Split('\n')[0]); }
                foreach (var r in recs) { if (r.Status == ExecutionStatus.Success) ok++; else { failures++; reasons[r.Reason ?? "?"] = reasons.GetValueOrDefault(r.Reason ?? "?") + 1; } }
                if (engine.Winner is not null) break;
                if (part == 0) round.FinishPart(); else round.Finish();
            }
        }
        output.WriteLine($"{id}: winner {engine.Winner} round {engine.Round} ok {ok} failed {failures} movefail {moveFails} :: {string.Join(", ", reasons.Select(kv => kv.Key + "=" + kv.Value))}");
    }

    public static TheoryData<string> MapIds() => new(MapLibrary.All.Where(m => m.Players.Count % 2 == 0).Select(m => m.Id));
}
