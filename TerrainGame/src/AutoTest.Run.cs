/*
 * The harness of the smoke runs. Main starts one run per process with --autotest=NAME: Run picks
 * the method that holds that run, awaits it and quits the program, telling pass or fail, with
 * exit code 1 when any check failed. Check prints every outcome and collects the failures; a run
 * that throws, or a wait that times out, ends with a failure of its own. The input helpers go the
 * way a player's mouse and keys go: Push hands events to Godot's Input, so key and button states
 * are kept as well, and Click aims at a hex's screen point through the game's camera. Shot saves
 * the drawn frame as a PNG under --shots; in the store run the motifs also go to the web folder
 * under their gallery names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    private Main _main = null!;

    /// <summary>Set by the store run: the checks that read German texts are passed over, and
    /// shots named in _storeNames go to the store folder too.</summary>
    private bool _storeMode;

    /// <summary>Window events are printed while set (see _Notification).</summary>
    private bool _probing;

    /// <summary>The running game screen; the runs read it only while a game is on.</summary>
    private GameScreen Game => _main.Game!;

    /// <summary>
    /// Starts the run named by mode. It goes on over the following frames; its end quits the
    /// program.
    /// </summary>
    public void Run(Main main, string? mode, string shots, string[] args)
    {
        _main = main;
        _shots = shots;
        _args = args;
        _ = RunAsync(mode);
    }

    private async Task RunAsync(string? mode)
    {
        Func<Task>? run = mode switch
        {
            "camera" => CameraRunAsync,
            "boards" => BoardsAsync,
            "performance" => PerformanceAsync,
            "healthpreview" => HealthPreviewAsync,
            "lobbylayout" => LobbyLayoutAsync,
            "languages" => LanguagesAsync,
            "catalog" => CatalogAsync,
            "effects" => EffectsAsync,
            "endwindow" => EndWindowAsync,
            "reasoning" => ReasoningAsync,
            "llmlobby" => LlmLobbyAsync,
            "speed" => SpeedAsync,
            "landscape" => LandscapeAsync,
            "store" => StoreShotsAsync,
            "bridges" => SurveyBridges,
            "llmfailure" => TestLlmFailure,
            "objectives" => ObjectivesAsync,
            "scenario" => ScenarioAsync,
            "firststart" => FirstStartAsync,
            "window" => WindowAsync,
            "bridgeselect" => SelectOnBridgeAsync,
            "cargoship" => CargoShipAsync,
            "hudlayout" => HudLayoutAsync,
            "replay" => ReplayAsync,
            "planned" => RunPlannedRounds,
            "plannedsoak" => PlannedSoakAsync,
            _ => null,
        };
        GD.Print($"AUTOTEST {mode}: start, shots in {_shots}");
        if (run is null)
            Check(false, $"There is no smoke run called \"{mode}\"");
        else
        {
            try
            {
                await run();
            }
            catch (Exception e)
            {
                // The run cannot go on from here; what it checked so far stays counted.
                Check(false, $"The run stopped: {e.GetType().Name}: {e.Message}");
                GD.PrintErr(e.ToString());
            }
        }

        GD.Print(_failures.Count == 0
            ? $"AUTOTEST {mode}: PASS"
            : $"AUTOTEST {mode}: FAIL, {_failures.Count} failed:\n  " + string.Join("\n  ", _failures));
        GetTree().Quit(_failures.Count == 0 ? 0 : 1);
    }

    /// <summary>The camera run needs a board: a river_crossing game with every seat human.</summary>
    private async Task CameraRunAsync()
    {
        await Frames(3);
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        _main.StartGame(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList());
        await WaitForHumanInput();
        await CameraAsync();
    }

    // ---- outcomes and pictures --------------------------------------------------------

    /// <summary>Prints the outcome; a failure is kept for the end of the run.</summary>
    private void Check(bool ok, string what)
    {
        if (ok)
            GD.Print("PASS " + what);
        else
        {
            _failures.Add(what);
            GD.PrintErr("FAIL " + what);
        }
    }

    /// <summary>Saves the frame as it is drawn next as name.png in the shots folder; in the store
    /// run a motif of _storeNames goes to the store folder under its gallery name as well.</summary>
    private async Task Shot(string name)
    {
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = GetViewport().GetTexture().GetImage();
        Directory.CreateDirectory(_shots);
        var path = Path.Combine(_shots, name + ".png");
        image.SavePng(path);
        GD.Print("SHOT " + path);
        if (_storeMode && _storeNames.TryGetValue(name, out var gallery))
        {
            image.SavePng(Path.Combine(StoreFolder, gallery + ".png"));
            _storeSaved.Add(gallery);
        }
    }

    // ---- time ---------------------------------------------------------------------------

    private async Task Frames(int count = 1)
    {
        for (int i = 0; i < count; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Seconds(float seconds)
    {
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>
    /// Waits frame by frame until the condition holds. Past the timeout the run cannot go on,
    /// so it throws; Run counts that as a failure.
    /// </summary>
    private async Task WaitUntil(Func<bool> condition, float timeoutSeconds, string what)
    {
        ulong end = Time.GetTicksMsec() + (ulong)(timeoutSeconds * 1000);
        while (true)
        {
            try
            {
                if (condition()) return;
            }
            catch (Exception e) when (e is NullReferenceException or ObjectDisposedException)
            {
                // A condition that reads a screen not built yet, or one already freed, counts as
                // not met.
            }
            if (Time.GetTicksMsec() > end)
                throw new TimeoutException($"Waited {timeoutSeconds:0} s for {what}");
            await Frames(1);
        }
    }

    /// <summary>
    /// Waits until the game takes a human's orders: started, nothing running, a human's turn or
    /// planning. A game that has ended ends the wait too; the callers look at the winner.
    /// </summary>
    private Task WaitForHumanInput(float timeoutSeconds = 120f) =>
        WaitUntil(() => _main.Game is { StartedForTest: true } game
                        && (game.Engine.Winner != null || !game.Busy && !game.Inspecting),
            timeoutSeconds, "a human's turn");

    /// <summary>Waits until the orders given have played out: no command running and no animation left.</summary>
    private Task AwaitIdle() =>
        WaitUntil(() => !Game.Busy && !Game.AnimationsPlaying, 120f, "the game to be idle");

    // ---- mouse and keys -------------------------------------------------------------------

    /// <summary>Hands the event to Godot's Input as the window system would; it arrives with the next frame.</summary>
    private static void Push(InputEvent input) => Input.ParseInputEvent(input);

    /// <summary>
    /// A left click on the hex, aimed at its screen point; doubleClick makes it a double
    /// click, which gives the selected unit its order. A hex outside the view or under a window
    /// is brought to the middle first. A single click is given the time the game waits before
    /// it selects on an occupied hex.
    /// </summary>
    private async Task Click(HexCoord hex, bool doubleClick = false)
    {
        var rig = Game.Rig;
        if (!GetViewport().GetVisibleRect().HasPoint(Game.ScreenPosition(hex))
            || rig.Camera.IsPositionBehind(HexLayout.Top(Game.Engine.Map, hex)) || UnderWindow(Game.ScreenPosition(hex)))
        {
            rig.FocusOn(HexLayout.Center(hex), rig.Yaw, rig.Distance, 0f);
            await Frames(2);
        }
        var at = Game.ScreenPosition(hex);
        Press(at, false);
        if (doubleClick)
            Press(at, true);
        await Frames(2);
        if (!doubleClick)
            await Seconds(0.35f / GameScreen.AnimationSpeed);
    }

    /// <summary>Whether a control that keeps the mouse to itself lies at the screen point; the
    /// pointer is moved there to find out.</summary>
    private bool UnderWindow(Vector2 at)
    {
        GetViewport().PushInput(new InputEventMouseMotion { Position = at, GlobalPosition = at }, true);
        return GetViewport().GuiGetHoveredControl() is { MouseFilter: Control.MouseFilterEnum.Stop };
    }

    /// <summary>Moves the pointer onto the hex and lets a frame pass.</summary>
    private async Task Move(HexCoord hex)
    {
        Push(new InputEventMouseMotion { Position = Game.ScreenPosition(hex), GlobalPosition = Game.ScreenPosition(hex) });
        await Frames(1);
    }

    /// <summary>Hovers the hex at once: the motion goes straight to the viewport, so the preview
    /// under the pointer can be read right after.</summary>
    private void Hover(HexCoord hex)
    {
        var at = Game.ScreenPosition(hex);
        GetViewport().PushInput(new InputEventMouseMotion { Position = at, GlobalPosition = at }, true);
    }

    /// <summary>A left press and release at the screen point, the pointer moved there first;
    /// doubleClick marks the press as the second of a double click.</summary>
    private static void Press(Vector2 at, bool doubleClick)
    {
        Push(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        Push(new InputEventMouseButton { ButtonIndex = MouseButton.Left, ButtonMask = MouseButtonMask.Left,
            Pressed = true, DoubleClick = doubleClick, Position = at, GlobalPosition = at });
        Push(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at, GlobalPosition = at });
    }

    /// <summary>A plain left click at the screen point.</summary>
    private static void PressAndRelease(Vector2 at) => Press(at, false);

    /// <summary>Presses the button of the action panel that carries the text.</summary>
    private async Task PressAction(string text)
    {
        var button = Game.ActionsBox.FindChildren("*", nameof(Button), true, false).OfType<Button>()
            .FirstOrDefault(b => b.Text == text && b.IsVisibleInTree());
        Check(button is { Disabled: false }, $"The action \"{text}\" can be pressed");
        if (button is { Disabled: false })
            Press(button);
        await Frames(2);
    }
}
