using Terrain.Core;
using Terrain.Core.Ai;
using Xunit;
using Xunit.Abstractions;

namespace Terrain.Tests;

public class CoreGameTests(ITestOutputHelper output)
{
    [Theory]
    [MemberData(nameof(MapIds))]
    public void SimpleAiPlaysEveryMapToAWinner(string id)
    {
        var map = MapLibrary.All.Single(m => m.Id == id);
        var engine = new GameEngine(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.SimpleAi)).ToList(), UnitCatalog.All);
        var ais = map.Players.Select(_ => new SimpleAi()).ToList();
        int refused = 0;
        while (engine.Winner is null && engine.Round <= 150)
        {
            var turn = (engine.Round, engine.Phase, engine.CurrentPlayer.Index);
            for (int i = 0; i < 300 && (engine.Round, engine.Phase, engine.CurrentPlayer.Index) == turn && engine.Winner is null; i++)
            {
                var command = ais[engine.CurrentPlayer.Index].NextCommand(engine);
                if (command is null) break;
                var r = AiCommandExecutor.Execute(engine, command);
                if (!r.Ok) { refused++; output.WriteLine($"refused {command} {r.Error}"); break; }
            }
            if (engine.Winner is null && (engine.Round, engine.Phase, engine.CurrentPlayer.Index) == turn) engine.EndTurn();
        }
        output.WriteLine($"{id}: winner {engine.Winner} in round {engine.Round}, refused {refused}, units {string.Join(",", engine.Players.Select(p => engine.AllUnits().Count(u => u.Owner == p.Index)))}");
        Assert.NotNull(engine.Winner);
    }

    public static TheoryData<string> MapIds() => new(MapLibrary.All.Select(m => m.Id));
}
