/*
 * Whole games and their files: every MapLibrary map played by SimpleAi turn by turn to a winner,
 * map JSON round trips and MapDraft validation, and a saved snapshot restored mid-turn.
 */
using Terrain.Core;
using Terrain.Core.Ai;
using Xunit;

namespace Terrain.Tests;

/// <summary>
/// Each test builds its engine from a MapLibrary map with every slot under SimpleAi, so whole games
/// run with no human input.
/// </summary>
public class CoreGameTests
{
    /// <summary>
    /// Each map Id becomes its own theory case, so a map that never reaches a winner is reported
    /// under its Id.
    /// </summary>
    public static TheoryData<string> MapIds() => new(MapLibrary.All.Select(m => m.Id));

    static (GameMap Map, List<PlayerConfig> Configs, GameEngine Engine) Start(string id)
    {
        // Single throws when the Id is missing or appears twice, so a bad Id fails before any game
        // starts.
        var map = MapLibrary.All.Single(m => m.Id == id);
        var configs = map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.SimpleAi)).ToList();
        return (map, configs, new GameEngine(map, configs, UnitCatalog.All));
    }

    /// <summary>
    /// Turn by turn, as the screen hands computer turns over: commands until the player has none,
    /// then the end of the turn. Stops after <paramref name="commands"/> commands when given.
    /// </summary>
    static void Play(GameEngine engine, int lastRound, int commands = int.MaxValue)
    {
        // The list is indexed by CurrentPlayer.Index below, so its order follows engine.Players;
        // each call makes fresh AIs, so no AI state carries from one Play call to the next.
        var ais = engine.Players.Select(_ => new SimpleAi()).ToList();
        while (engine.Winner is null && engine.Round <= lastRound)
        {
            // The tuple marks the current turn. If executing a command moves the round, phase or
            // player on, the tuple no longer matches, the inner loop stops, and EndTurn is not
            // called a second time.
            var turn = (engine.Round, engine.Phase, engine.CurrentPlayer.Index);
            while (engine.Winner is null && (engine.Round, engine.Phase, engine.CurrentPlayer.Index) == turn
                   && ais[engine.CurrentPlayer.Index].NextCommand(engine) is { } command)
            {
                var result = AiCommandExecutor.Execute(engine, command);
                // Every command the AI offers must be accepted; a refusal fails the test and names
                // the command and the engine's error.
                Assert.True(result.Ok, $"{command} refused: {result.Error}");
                // The counter runs across all turns of this call. When it reaches zero, Play
                // returns inside the turn without EndTurn, which is what lets the snapshot test
                // save a game mid-turn.
                if (--commands == 0) return;
            }
            // The turn is ended only when the AI has nothing more, nobody has won, and the turn
            // has not already moved on.
            if (engine.Winner is null && (engine.Round, engine.Phase, engine.CurrentPlayer.Index) == turn) engine.EndTurn();
        }
    }

    [Theory]
    [MemberData(nameof(MapIds))]
    public void SimpleAiPlaysEachMapToAWinner(string id)
    {
        var engine = Start(id).Engine;
        // Play stops once Round passes 80, so a map the AI cannot finish by then fails on the
        // NotNull check.
        Play(engine, 80);
        Assert.NotNull(engine.Winner);
        // Winner is a Nation, so every player of any other nation must be eliminated; players of
        // the winning nation are not checked.
        Assert.All(engine.Players.Where(p => p.Nation != engine.Winner), p => Assert.True(p.Eliminated));
    }

    [Fact]
    public void MapsRoundTripThroughJsonAndPassTheDraftChecks()
    {
        foreach (var map in MapLibrary.All)
        {
            var json = MapSerializer.ToJson(map);
            var back = MapSerializer.FromJson(json);
            Assert.Equal(map.Tiles, back.Tiles);
            // Writing the parsed map again must give the same text, so serialization is stable and
            // loses nothing.
            Assert.Equal(json, MapSerializer.ToJson(back));
            Assert.Empty(MapDraft.FromMap(back).Validate(UnitCatalog.All));
        }
        // Turning every "M. prefix in the text into "Q. must make FromJson refuse the map rather
        // than read it.
        Assert.Throws<InvalidDataException>(() => MapSerializer.FromJson(MapSerializer.ToJson(MapLibrary.All[0]).Replace("\"M.", "\"Q.")));

        var draft = MapDraft.Create("bad", "Bad", 10, 10);
        // A null argument leaves that layer as it is, so only terrain changes here; the expected
        // message shows a Headquarters standing at 5,2.
        draft.Paint(draft.Disc(5, 2, 1), TerrainType.Sea, null);
        draft.Units.Add(new MapUnit("ua_infantry", 1, 1, 0));
        draft.Units.Add(new MapUnit("ua_t64bv", 1, 1, 0));
        draft.Objectives.Add(new MapObjective("o", "o", Nation.Ukraine, [new ObjectiveStep(ObjectiveGoal.Capture, 8, 8, 100)]));
        // Both sides are sorted because the order in which Validate reports problems is not part
        // of the check.
        Assert.Equal(new[] { "2 units share the open tile 1,1.", "A Headquarters at 5,2 stands on water.", "A capture step of o names 8,8, where no building stands." }.Order(),
            draft.Validate(UnitCatalog.All).Order());
        draft.Units.RemoveAt(1);
        draft.Objectives.Clear();
        // The whole disc becomes land again, then its ring is turned back to sea, which leaves the
        // Headquarters tile dry but cut off by water.
        draft.Paint(draft.Disc(5, 2, 1), TerrainType.Meadow, null);
        draft.Paint(draft.Disc(5, 2, 1).Where(t => t != (5, 2)), TerrainType.Sea, null);
        // Null terrain keeps the ground and only raises the six neighbours of 1,1, boxing in the
        // infantry there.
        draft.Paint(draft.Disc(1, 1, 1).Where(t => t != (1, 1)), null, Elevation.HighMountain);
        var problems = draft.Validate(UnitCatalog.All);
        Assert.Equal(3, problems.Count(p => p.Contains("cannot get into or out of the Headquarters at 5,2")));
        Assert.Equal("The ua_infantry at 1,1 cannot move at the start.", Assert.Single(problems, p => !p.Contains("Headquarters")));
    }

    [Fact]
    public void ASnapshotInMidTurnRestoresTheSameGame()
    {
        var (map, configs, engine) = Start("ferry_crossing");
        Play(engine, 3);
        // Play(engine, 3) returns as round 4 begins; three more commands then leave the game in
        // the middle of a turn.
        Play(engine, 4, commands: 3);
        var json = engine.CreateSnapshot().ToJson();
        var restored = GameEngine.Restore(map, configs, UnitCatalog.All, GameSnapshot.FromJson(json));
        // The restored game must write the very same snapshot text as the game it came from.
        Assert.Equal(json, restored.CreateSnapshot().ToJson());

        Play(engine, 5);
        Play(restored, 5);
        // Both games play on with fresh AIs to the end of round 5, and their snapshots must still
        // agree, so the restored state drives play exactly as the original does.
        Assert.Equal(engine.CreateSnapshot().ToJson(), restored.CreateSnapshot().ToJson());
        // The same snapshot given MapLibrary.All[0] as its map must be refused.
        Assert.Throws<ArgumentException>(() => GameEngine.Restore(MapLibrary.All[0], configs, UnitCatalog.All, GameSnapshot.FromJson(json)));
    }
}
