/*
 * Runs each match: InitializeMatchAsync prepares portraits for the nations in play, gives every
 * non-human seat a controller, restores carried statistics and the opening view, then starts
 * either the planned-round loop or BeginTurnAsync, which hands computer turns to RunAiTurnAsync.
 * RunAiTurnAsync asks the current player's controller for commands on a background task, executes
 * and animates each accepted one, and leaves once the player, phase or round changes or a winner
 * appears. A turn that advanced nothing is ended by the screen itself, and the method then awaits
 * BeginTurnAsync for the next player. Busy, _aiActing and the _exit token are shared by the turn
 * loop and the HUD.
 */
namespace Terrain.Game;

using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

/// <summary>
/// The match screen: the map, the HUD around it, and the driving of every
/// player's turn.
/// </summary>
public partial class GameScreen : Node
{
    // ------------------------------------------------------------------
    // Turn driving
    // ------------------------------------------------------------------

    /// <summary>What each player is doing right now.</summary>
    private enum Doing
    {
        Eliminated,
        PlansMoves,
        PlansActions,
        Thinks,
        Moves,
        Acts,
        Queued,
        Waits,
    }

    /// <summary>
    /// Lets the current player act until his turn is over: each command he
    /// decides on is carried out and animated, and a turn that made no progress
    /// is ended for him.
    /// </summary>
    private async Task RunAiTurnAsync()
    {
        Busy = true;
        UpdateHud();
        var ai = _ais[Engine.CurrentPlayer.Index];
        // The turn is identified by seat, phase and round together, so a command that hands play
        // on changes one of them and ends the loop below.
        var started = (Engine.CurrentPlayer.Index, Engine.Phase, Engine.Round);
        // Only a model whose reasoning is streamed has it shown.
        var llm = ai as LlmAi;
        // Only a streaming model's seat is passed in; every other player gets an empty list.
        ResetReasoning(llm != null && llm.StreamReasoning ? new[] { Engine.CurrentPlayer.Index } : Array.Empty<int>());
        _aiActing = false;
        var showedReasoning = false;
        var token = _exit.Token;
        while (Engine.Winner == null
               && Engine.CurrentPlayer.Index == started.Item1
               && Engine.Phase == started.Item2
               && Engine.Round == started.Item3)
        {
            AiCommand? command;
            try
            {
                var ticks = Time.GetTicksUsec();
                // NextCommandAsync runs off the main thread so frames keep drawing while the
                // controller decides; the same token cancels both the task and the delay below.
                var task = Task.Run(() => ai.NextCommandAsync(Engine, token), token);
                // After an action the busy light stays on for a moment; if the
                // player is still thinking by then, it goes out.
                if (_aiActing && await Task.WhenAny(task, Task.Delay(300, token)) != task && Alive)
                {
                    // Reached only after an accepted action, when the decision took longer than
                    // 300 ms.
                    _aiActing = false;
                    UpdateHud();
                }
                command = await task;
                // Ticks are microseconds, so 2,500,000 ticks add 2.5 seconds to this seat's
                // thinking time.
                TimesOf(Engine.CurrentPlayer.Index).ThinkSeconds +=
                    (Time.GetTicksUsec() - ticks) / 1_000_000.0;
            }
            catch (OperationCanceledException) { return; }    // the game was closed mid-thought.
            // Every await can outlive the screen, so Alive is checked again after each one before
            // touching nodes.
            if (!Alive) return;
            if (!showedReasoning && command != null)
            {
                showedReasoning = true;
                // The hold happens at most once per turn, before the first command is carried out;
                // a false result abandons the turn.
                if (await HoldForReasoningAsync(token) == false) return;
            }
            if (command == null)
            {
                // A model that failed stops the game to say so; any other player
                // simply has nothing more to do.
                if (llm?.Failure is { } failure)
                {
                    await StopForLlmFailureAsync(Engine.CurrentPlayer.Index, failure);
                    return;
                }
                break;
            }
            // The hexes are taken before Execute changes the engine, so they describe the board
            // the command was chosen on.
            var cells = ActionHexes(command);
            var step = AiCommandExecutor.Execute(Engine, command);
            if (step.Ok)
            {
                // Busy before the first frame of the action goes up.
                _aiActing = true;
                UpdateHud();
                if (!WithoutHumans)
                    FollowAction(cells, command is MoveCommand);
                HoldBlastingMines(step.Events);
                await AnimateAsync(step.Events);
                if (!Alive) return;
                // Figures are laid out again from engine state only after the animation has
                // finished.
                LayoutUnits();
                UpdateHud();
                RefreshInspection();
            }
            // A refused command leaves the turn where it was, and the player is
            // asked again.
        }
        _aiActing = false;
        // A turn that never produced a command still gets its one reasoning hold here.
        if (!showedReasoning && !await HoldForReasoningAsync(token)) return;
        if (Engine.Winner != null)
        {
            Busy = false;
            FinishGame();
            return;
        }

        // An unchanged seat, phase and round means the loop left through a null command with
        // nothing advanced.
        if (Engine.CurrentPlayer.Index == started.Item1
            && Engine.Phase == started.Item2
            && Engine.Round == started.Item3)
        {
            // The AI could not find anything that moves state forward; resolve
            // the turn and check for a winner so the screen never sits there
            // doing nothing.
            var step = Engine.EndTurn();
            await AnimateAsync(step.Events);
            if (!Alive) return;
            if (Engine.Winner != null)
            {
                Busy = false;
                FinishGame();
                return;
            }
        }

        Busy = false;
        // Each turn awaits the next, so the chain runs until a winner is found or the screen
        // closes.
        await BeginTurnAsync();
    }

    // ------------------------------------------------------------------
    // Building
    // ------------------------------------------------------------------

    /// <summary>Load the portraits, give every player a brain and build the map.</summary>
    private async Task InitializeMatchAsync()
    {
        // A set, so only unit types of nations actually seated get portraits.
        var nations = _configs.Select(c => c.Nation).ToHashSet();

        // The portraits are prepared before any figure is built.
        await _main.Portraits.PrepareAsync(
            _main.UnitTypes.Where(t => nations.Contains(t.Nation)),
            _configs.Select(c => c.Color),
            _map.AllHexes().Select(h => (_map[h].Terrain, _map[h].Elevation)));
        // The screen may have closed while portraits were being prepared.
        if (!Alive) return;

        for (int i = 0; i < Engine.Players.Count; i++)
        {
            var player = Engine.Players[i];
            if (player.Controller == ControllerType.LlmAi
                && _llmPlayers.TryGetValue(i, out var llm))
            {
                // A resumed match continues with the notebook written for this
                // seat; a fresh match starts with the configured strategy.
                var strategy = _snapshot?.NotebookOf(i) ?? llm.Strategy;
                var llmClient = LlmProviders.CreateClient(llm.Settings);
                // Reasoning is streamed when either the general reasoning setting or the separate
                // move setting is on.
                var llmAi = new LlmAi(
                    llmClient,
                    llm.Settings.Model,
                    strategy: strategy,
                    moveReasoning: llm.Settings.MoveReasoning)
                {
                    StreamReasoning = LlmAi.ReasoningIsOn(llm.Settings.Reasoning)
                                      || (llm.Settings.MoveReasoning is { } mr && LlmAi.ReasoningIsOn(mr))
                };
                // A copy of the loop variable, so each handler reports its own seat rather than
                // the final value of i.
                var index = i;
                llmAi.ReasoningStarted += a => OnReasoningStarted(index, a);
                llmAi.ReasoningText += a => OnReasoningText(index, a);
                llmAi.Log += msg => Console.Error.WriteLine(msg);
                _ais[i] = llmAi;
            }
            else if (player.Controller != ControllerType.Human)
                _ais[i] = new SimpleAi();
        }

        // What a resumed match carried over from its earlier rounds is put
        // back on the scoreboards the players see.
        var carried = _snapshot?.Statistics;
        if (carried != null)
            RestoreStatistics(carried);

        _loadingCover.Visible = false;

        // With nobody watching, the whole board is shown at once.
        if (WithoutHumans)
            ShowWholeBoard(0f);
        else
        {
            // The current player if he is human, otherwise the first human seat.
            var first = Engine.CurrentPlayer.Controller == ControllerType.Human
                ? Engine.CurrentPlayer
                : Engine.Players.FirstOrDefault(p => p.Controller == ControllerType.Human);
            if (first != null)
                ShowOpeningView(first);
        }
        _started = true;

        ShowNothing();
        if (Engine.Objectives.Count > 0)
            ShowTab(PanelTab.Objectives);
        UpdateTopBar();
        FitFooter();

        // The objectives are explained on a fresh match with someone watching,
        // not on a resumed one.
        if (_snapshot == null && ShowObjectivesIntro && Engine.Objectives.Count > 0 && !WithoutHumans)
            ShowObjectivesWindow();

        // The game proceeds either through planned rounds or through the turn-by-turn chain.
        if (PlannedRounds)
            await RunPlannedGameAsync();
        else
            await BeginTurnAsync();    // usually an AI opens the game
    }
}
