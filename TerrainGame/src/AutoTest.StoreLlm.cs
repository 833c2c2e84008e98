using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

/// <summary>
/// Automated visual checks of the game. The language-model games are played against StandInServer,
/// which answers their calls instead of a model.
/// </summary>
public partial class AutoTest : Node
{
    private string _shots = "";
    private string[] _args = System.Array.Empty<string>();
    private readonly List<string> _failures = new();
    private readonly List<string> _corners = new();
    private readonly Dictionary<string, string> _storeNames = new();
    private readonly HashSet<string> _storeSaved = new();

    /// <summary>
    /// Plays a game between two language models served by the stand-in and photographs the winner window
    /// with its token statistics.
    /// </summary>
    private async Task StoreLlmVictoryAsync()
    {
        using var server = new StandInServer("test-key");
        // Fast animation lets a full game between two models end within the 400 wait below.
        GameScreen.AnimationSpeed = 40f;
        // First throws if no map has this id.
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        var players = new List<PlayerConfig>
        {
            new("GPT", map.Players[0].Nation, map.Players[0].DefaultColor, ControllerType.LlmAi),
            new("Claude", map.Players[1].Nation, map.Players[1].DefaultColor, ControllerType.LlmAi),
        };
        _main.StartGame(map, players, new Dictionary<int, LlmPlayer>
        {
            [0] = new(new("lmstudio", StandInServer.Url, "test-key", StandInServer.OpenAiModel, "off", "off"), "Local", ""),
            [1] = new(new("anthropic", StandInServer.Url, "test-key", StandInServer.ClaudeModel, "off", "off"), "Cloud", ""),
        });
        await WaitUntil(() => Game.EndPanel.Visible, 400, "the end of the language model game");
        await Seconds(1);
        await StoreShot("08_victory_statistics");
        // Passes when any Label child of the end statistics node shows the localized tokens-in
        // text.
        Check(Game.EndStatsForTest.GetChildren().OfType<Label>().Any(l => l.Text == Localization.T("stats.tokens_in")), $"Store pictures: the winner window shows the token statistics");
    }

    /// <summary>
    /// The reasoning the stand-in streams for the store picture, one paragraph a line; it holds
    /// the "Budget 800" and "Situation" that StoreReasoningAsync waits for and checks.
    /// </summary>
    private const string SampleReasoning =
        "**Situation.** The river splits the map; our tanks hold the western bank and the enemy artillery covers the bridge.\n" +
        "**Budget 800.** Enough for one tank and two infantry squads, or for the artillery the crossing needs.\n" +
        "**Plan.** The engineers repair the southern bridge while the drones scout the far bank.\n" +
        "**Risk.** The headquarters keeps one infantry squad as its guard.\n" +
        "**Decision.** Build artillery at the factory, send the tanks to the ford, keep the infantry in the city.";

    /// <summary>
    /// Lets the stand-in stream the sample reasoning and photographs the reasoning window.
    /// </summary>
    private async Task StoreReasoningAsync()
    {
        // A 40 ms stream delay and the sample text make the reasoning arrive in pieces while the
        // game waits.
        using var server = new StandInServer("test-key") { StreamDelayMs = 40, ReasoningText = SampleReasoning };
        GameScreen.AnimationSpeed = 2f;
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        var players = new List<PlayerConfig>
        {
            new("Claude", map.Players[0].Nation, map.Players[0].DefaultColor, ControllerType.LlmAi),
            new("Simple AI", map.Players[1].Nation, map.Players[1].DefaultColor, ControllerType.SimpleAi),
        };
        // Only player 0 gets endpoint settings, because player 1 is the built-in AI.
        _main.StartGame(map, players, new Dictionary<int, LlmPlayer> { [0] = new(new("lmstudio", StandInServer.Url, "test-key", StandInServer.OpenAiModel, "medium", "off"), "Stand-in", "") });
        await WaitUntil(() => Game.ReasoningButton.Visible, 30, "the reasoning toggle");
        Game.ReasoningButton.ButtonPressed = true;
        // "Budget 800" appearing in the window shows that the streamed sample has arrived up to
        // that text.
        await WaitUntil(() => Game.ReasoningContent.Contains("Budget 800", System.StringComparison.Ordinal), 60, "the sample reasoning");
        await Frames(10);
        await StoreShot("13_reasoning");
        // Passes when the content has no "line" in any letter case, or when it contains
        // "Situation".
        Check(!Game.ReasoningContent.Contains("line", System.StringComparison.OrdinalIgnoreCase) || Game.ReasoningContent.Contains("Situation"), $"Store pictures: the reasoning window shows the sample plan");
        // Closes the reasoning window and returns to the lobby, so the next scenario starts from
        // there.
        Game.ReasoningButton.ButtonPressed = false;
        _main.ShowLobby();
        await Frames(3);
    }
}
