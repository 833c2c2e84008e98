using Terrain.Core;
using Terrain.Core.Ai;
using Xunit;

namespace Terrain.Game;

// AutoTest.StandInServer.cs (the Godot-free AutoTest.StandInServer) is linked into this project, so
// this partial reaches the private stand-in the way the smoke runs do.
public partial class AutoTest
{
    /// <summary>
    /// LlmAi plays its first turn, a movement turn, against the stand-in of the smoke runs, over
    /// the Anthropic wire (the OpenAI-compatible one is played in CoreLlmTests): strategy and unit
    /// assignments are asked for, and every command it gives is accepted by the rules.
    /// </summary>
    public class StandInServerTests
    {
        [Theory]
        [InlineData("anthropic", StandInServer.ClaudeModel, "claude")]
        public async Task LlmAiPlaysATurnAgainstTheStandIn(string provider, string model, string api)
        {
            using var server = new StandInServer("test-key");
            var map = MapLibrary.All.Single(m => m.Id == "river_crossing");
            var engine = new GameEngine(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor,
                p.Index == 0 ? ControllerType.LlmAi : ControllerType.SimpleAi)).ToList(), UnitCatalog.All);
            var ai = new LlmAi(LlmProviders.CreateClient(new LlmSettings(provider, StandInServer.Url, "test-key", model)), model, TimeSpan.Zero);
            var before = engine.Units.Where(u => u.Owner == 0).ToDictionary(u => u.Id, u => u.Position);

            var commands = new List<AiCommand>();
            while (await ai.NextCommandAsync(engine, CancellationToken.None) is { } command)
            {
                commands.Add(command);
                Assert.True(AiCommandExecutor.Execute(engine, command).Ok, command.ToString());
            }

            Assert.Null(ai.Failure);
            Assert.Equal(0, server.Unauthorized);
            Assert.Contains(api + ":strategy", server.Schemas);
            Assert.Contains(api + ":assignments", server.Schemas);
            Assert.Equal("Advance. Notebook 1.", ai.Strategy);
            Assert.NotEmpty(commands);
            Assert.All(commands, c => Assert.IsType<MoveCommand>(c));
            Assert.Contains(engine.Units, u => before.TryGetValue(u.Id, out var from) && u.Position != from);
        }

        /// <summary>
        /// LM Studio's reasoning levels, as the LLM dialog loads them: the Ollama probe gets no
        /// capabilities, and the levels come from the server's own model list.
        /// </summary>
        [Fact]
        public async Task LmStudioReasoningLevelsComeFromTheServer()
        {
            using var server = new StandInServer("test-key");
            var client = LlmProviders.CreateClient(new LlmSettings("lmstudio", StandInServer.Url, "test-key", StandInServer.OpenAiModel), timeout: TimeSpan.FromSeconds(10));
            var levels = await client.ReasoningOptionsAsync(StandInServer.OpenAiModel);
            Assert.Equal(["off", "on"], levels.Options);
            Assert.True(levels.Reported);
        }
    }
}
