/*
 * Drives a computer player by asking a hosted model for decisions and turning its JSON answers
 * into queued game commands. NextCommandAsync notices each new (round, phase, player) turn, plans
 * that whole turn at once through PlanTurnAsync, and then hands out one queued command per call.
 * Planning makes a strategy request once per round, then batched unit assignment requests built
 * from precomputed options, and after actions a build request. Every request goes through
 * AskAsync, which retries passing errors, times the answer and adds up token use. SimpleAi choices
 * fill in for units or builds the model leaves undecided or whose request failed, while a lasting
 * outage stops the player for the rest of the game.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Terrain.Core.Ai;

/// <summary>
/// Opponent whose decisions come from a hosted model.
///
/// The fixed rules, unit tables and map text travel as context that stays the same for every request; each request adds
/// the changing game state, the strategy notebook and its task.
/// </summary>
public sealed class LlmAi : IAiPlayer
{
    /// <summary>The strategy notebook the model rewrites as the game goes on.</summary>
    public string Strategy { get; private set; }
    /// <summary>Units decided per request.</summary>
    private const int BatchSize = 12;

    /// <summary>Move options offered per unit, so the prompt stays short.</summary>
    private const int MaxOptionsPerUnit = 6;

    /// <summary>
    /// Total prompt tokens reported by the client over this game, added after each answer in
    /// AskAsync.
    /// </summary>
    public long InputTokens { get; private set; }

    /// <summary>
    /// Total output tokens over this game, added the same way.
    /// </summary>
    public long OutputTokens { get; private set; }

    /// <summary>Seconds spent waiting for model answers over this whole game.</summary>
    public double AnswerSeconds { get; private set; }

    /// <summary>Input tokens answered out of the prompt cache.</summary>
    public long CachedTokens { get; private set; }

    private readonly ILlmClient _client;
    private readonly string _model;
    /// <summary>
    /// System prompt built from the unit catalog on the first planned turn and reused for every
    /// later request.
    /// </summary>
    private string _system;
    /// <summary>
    /// Map description built on the first planned turn; only a null value is filled in, so later
    /// turns reuse it.
    /// </summary>
    private string _context;
    /// <summary>
    /// Base wait before a retry; AskAsync multiplies it by the attempt number.
    /// </summary>
    private readonly TimeSpan _retryDelay;
    /// <summary>
    /// Reasoning setting sent only with assignment requests; strategy and build requests pass null.
    /// </summary>
    private readonly string _moveReasoning;

    /// <summary>Shown where a stored strategy should be, so an empty notebook is never sent as an empty request.</summary>
    public const string EmptyStrategy = "No strategy yet. Write your first one.";

    /// <summary>
    /// Set when AskAsync gives up for good; from then on NextCommandAsync returns null without
    /// asking again.
    /// </summary>
    public LlmFailure Failure { get; private set; }

    /// <summary>
    /// Counts requests whose answer was used, not single units: one batch of 12 units adds one.
    /// </summary>
    public int ModelDecisions { get; private set; }

    /// <summary>
    /// Counts single units decided by SimpleAi, plus each failed build request.
    /// </summary>
    public int FallbackDecisions { get; private set; }

    /// <summary>
    /// Message of the latest failed try, set even when a later retry succeeds.
    /// </summary>
    public string LastError { get; private set; }

    public event Action<string> Log;

    /// <summary>Whether reasoning text is passed on while the answer streams in.</summary>
    public bool StreamReasoning { get; init; }

    /// <summary>
    /// Raised with the schema name just before each try is sent.
    /// </summary>
    public event Action<string> ReasoningStarted;

    /// <summary>
    /// Raised for each reasoning piece while an answer streams, only when StreamReasoning is set.
    /// </summary>
    public event Action<string> ReasoningText;

    /// <summary>
    /// True only while AskAsync awaits the client.
    /// </summary>
    public bool IsThinking { get; private set; }

    /// <summary>Tokens spent this turn so far, as (input, output, live, seconds answered); output includes text in flight and the clock counts the answer now streaming.</summary>
    public (long input, long output, bool live, double seconds) TurnTokens
    {
        // Adds the answer in flight to the finished ones. Its output is estimated at one token per
        // four characters, rounded up: 10 gathered characters count as (10+3)/4 = 3 tokens. Live
        // is true only once text has arrived.
        get
        {
            long chars = Interlocked.Read(ref _liveChars);
            long since = Interlocked.Read(ref _liveStart);
            // _liveStart is zero between requests, so running time is added only while an answer
            // is awaited.
            long ticks = Interlocked.Read(ref _turnTicks) + (since > 0 ? Stopwatch.GetTimestamp() - since : 0);
            return (Interlocked.Read(ref _turnInput) + Interlocked.Read(ref _liveInput),
                    Interlocked.Read(ref _turnOutput) + (chars + 3) / 4, chars > 0, (double)ticks / Stopwatch.Frequency);
        }
    }

    /// <summary>
    /// Token totals of answers already finished this turn; reset when a new turn begins and added
    /// to after each answer.
    /// </summary>
    private long _turnInput, _turnOutput;
    // The answer streaming right now: its prompt and the text gathered so far, read by the screen for a live reading.
    private long _liveInput, _liveChars;
    // Clock ticks already billed for before the answer streaming right now started.
    private long _turnTicks;
    /// <summary>
    /// Timestamp of the request now being awaited, zero between requests.
    /// </summary>
    private long _liveStart;

    // Rule-based advisor for recommendations and for units the model's answer leaves undecided.
    private readonly SimpleAi _fallback = new();
    /// <summary>
    /// Commands planned for the current turn, handed out one per NextCommandAsync call.
    /// </summary>
    private readonly Queue<AiCommand> _queue = new();
    /// <summary>
    /// Starts at round -1 so the first call counts as a new turn and plans.
    /// </summary>
    private (int round, GamePhase phase, int player) _turn = (-1, GamePhase.Movement, -1);
    // Asked for once per round, on the first request it sends: the round's priority and focus tile.
    private string _focus = "";
    /// <summary>
    /// Round whose strategy request has been made, so the notebook is asked for at most once per
    /// round.
    /// </summary>
    private int _strategyRound = -1;

    public LlmAi(ILlmClient client, string model, TimeSpan? retryDelay = null, string strategy = null,
        string moveReasoning = null)
    {
        _moveReasoning = moveReasoning;
        _client = client;
        _model = model;
        // Without a given delay, retries wait 3 seconds and then 6.
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(3);
        // A blank stored strategy becomes EmptyStrategy; any other is trimmed and cut like the
        // model's own notebooks.
        Strategy = string.IsNullOrWhiteSpace(strategy) ? EmptyStrategy : Limit(strategy);
    }

    // Trims a strategy and cuts it to the notebook's length limit.
    private static string Limit(string text)
    {
        var trimmed = text.Trim();
        // A 2500-character notebook, for example, keeps its first 2000 characters.
        return trimmed.Length <= LlmPrompts.MaxStrategyLength ? trimmed : trimmed[..LlmPrompts.MaxStrategyLength];
    }

    /// <summary>Whether a reasoning setting asks for any reasoning at all.</summary>
    public static bool ReasoningIsOn(string reasoning) =>
        !reasoning.Trim().ToLowerInvariant().Equals("off") && !reasoning.Trim().ToLowerInvariant().Equals("none");

    public async Task<AiCommand> NextCommandAsync(GameEngine engine, CancellationToken cancellationToken)
    {
        // After a lasting failure the player gives no more commands for the rest of the game.
        if (Failure != null)
            return null;

        var turn = (engine.Round, engine.Phase, engine.CurrentPlayer.Index);
        // Planning happens once per turn; later calls in the same turn only drain the queue.
        if (turn != _turn)
        {
            _turn = turn;
            // Drops commands left over from a turn that ended before its queue was empty.
            _queue.Clear();
            // Per-turn counters restart so TurnTokens shows only this turn.
            Interlocked.Exchange(ref _turnInput, 0);
            Interlocked.Exchange(ref _turnOutput, 0);
            Interlocked.Exchange(ref _turnTicks, 0);
            try
            {
                await PlanTurnAsync(engine, cancellationToken);
            }
            catch (LlmUnavailableException exception)
            {
                // Only the outage exception reaches here; the planners already turned other errors
                // into fallbacks, and cancellation passes on to the caller.
                Failure = exception.Failure;
                _queue.Clear();
                Log?.Invoke($"LLM unavailable ({exception.Failure.Kind}, {exception.Failure.Attempts} tries): {exception.Message}");
                return null;
            }
        }

        // An empty queue yields null, as it also does when planning found nothing to do.
        return _queue.TryDequeue(out var command) ? command : null;
    }

    private async Task PlanTurnAsync(GameEngine engine, CancellationToken cancellationToken)
    {
        // Built lazily from the engine on first use; they travel as fixed context with every
        // request.
        _system ??= LlmPrompts.System(engine.Catalog.Values);
        _context ??= LlmPrompts.DescribeMap(engine);

        // Movement turns ask for the strategy first so the unit requests see the new notebook and
        // focus; action turns assign actions and then builds.
        if (engine.Phase == GamePhase.Movement)
        {
            await UpdateStrategyAsync(engine, cancellationToken);
            await PlanUnitsAsync(engine,
                """
                ## Task
                Movement phase: choose one movement option for each listed unit. Follow your strategy. Move capture units
                towards buildings you want to conquer, keep ranged and damaged units out of enemy reach, keep your headquarters
                guarded, and concentrate force instead of spreading it.
                How to decide quickly: "advised" is the staff recommendation; take it unless it puts a ranged or damaged unit
                within reach of enemy units. Do not count hex steps yourself: every move option says how far the nearest enemy
                is and how many enemy units could hit that tile right now. Several units may be offered the same tile; you do
                not have to avoid that. If two units pick the same tile, the first one listed gets it and the other stays put.
                Answer with this JSON object and nothing else, one entry for every listed unit:
                {"assignments": [{"unitId": <integer>, "optionId": "<option id>"}, ...]}
                """,
                MovementOptions, cancellationToken);
        }
        else
        {
            await PlanUnitsAsync(engine,
                """
                ## Task
                Action phase: choose one action option for each listed unit. Prefer attacks that destroy units, especially
                enemy capture units inside your buildings, and attacks with high damage and little counterattack damage.
                Repair badly damaged units that stand on a depot or headquarters. The damage numbers in the options are exact;
                do not recompute them.
                Answer with this JSON object and nothing else, one entry for every listed unit:
                {"assignments": [{"unitId": <integer>, "optionId": "<option id>"}, ...]}
                """,
                ActionOptions, cancellationToken);
            // Builds come last in the action turn; their answer also carries the notebook
            // rewritten after the round's play.
            await PlanBuildsAsync(engine, cancellationToken);
        }
    }

    /// <summary>
    /// The notebook and the round's focus line travel together, followed by the current state, so
    /// every request of a round repeats the same focus.
    /// </summary>
    private string Prompt(GameEngine engine, string task) =>
        task + "\n" + LlmPrompts.StrategySection(Strategy + _focus) + "\n" + LlmPrompts.DescribeState(engine);

    // Keeps the notebook the model wrote, unless it left it empty.
    private void Remember(JsonNode answer)
    {
        var strategy = answer["strategy"]?.GetValue<string>();
        // A missing or blank notebook keeps the previous one, so a bad answer never wipes it.
        if (strategy is not null && strategy.Trim().Length > 0) Strategy = Limit(strategy);
    }

    private async Task UpdateStrategyAsync(GameEngine engine, CancellationToken cancellationToken)
    {
        if (_strategyRound == engine.Round) return;
        // The round is marked before asking, so a failed strategy request is not repeated later in
        // the same round.
        _strategyRound = engine.Round;

        try
        {
            var answer = await AskAsync(Prompt(engine,
                """
                ## Task
                A new round begins. Analyze the whole situation, then rewrite your strategy notebook and choose this round's
                priority and the focus tile your forces should work towards (usually an enemy headquarters or building).
                Be brief: the notebook is a plan, not an analysis, and the unit choices come in later requests.
                Answer with this JSON object and nothing else:
                {"strategy": "<notebook text>", "priority": "capture_buildings | attack_headquarters | destroy_units | defend_headquarters", "focusX": <integer>, "focusY": <integer>}
                """), "strategy", LlmPrompts.StrategySchema(), cancellationToken);

            // A missing priority defaults to attack_headquarters; missing focus coordinates stay
            // null.
            var priority = answer["priority"]?.GetValue<string>() ?? "attack_headquarters";
            var x = answer["focusX"]?.GetValue<int>();
            var y = answer["focusY"]?.GetValue<int>();
            Remember(answer);
            // The focus line is kept apart from the notebook and replaced each round, so it never
            // builds up inside Strategy.
            _focus = $"\nThis round: priority {priority}, focus tile ({x},{y}).";
            ModelDecisions++;
            Log?.Invoke("Strategy: " + Strategy + _focus);
        }
        catch (Exception exception) when (exception is not LlmUnavailableException &&
            !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            // A failed strategy request keeps the old notebook and uses a fixed focus line
            // instead.
            Fail(exception);
            _focus = "\nThis round: advance on the nearest enemy headquarters and capture buildings on the way.";
        }
    }

    private async Task PlanUnitsAsync(GameEngine engine, string task,
        Func<GameEngine, UnitState, IReadOnlyList<LlmOption>> optionsFor, CancellationToken cancellationToken)
    {
        var me = engine.CurrentPlayer.Index;
        // Only own units still able to move or act, carried ones included so they can get off;
        // in movement, units whose MovePointsLeft already has a value are left out. Units with a
        // single option, only hold or none, are dropped since there is nothing to choose.
        var candidates = engine.AllUnits()
            .Where(u => u.Owner == me)
            .Where(u => engine.Phase == GamePhase.Movement ? engine.CanMove(u) && !u.MovePointsLeft.HasValue : engine.CanAct(u))
            .Select(u => (unit: u, options: optionsFor(engine, u)))
            .Where(c => c.options.Count > 1)
            .ToList();

        // An advised destination belongs to the first unit it is recommended for; later units lose that option.
        var claimed = new HashSet<HexCoord>();
        // If units 3 and 7, in that order, are both advised toward (5,2), unit 3 keeps "advised"
        // and unit 7 loses it but keeps its other options. Claimed is updated after filtering, so
        // a unit never competes with its own advice.
        for (var i = 0; i < candidates.Count; i++)
        {
            var (unit, options) = candidates[i];
            var kept = options
                .Where(o => o.Id != "advised" || o.Command is not MoveCommand move || !claimed.Contains(move.Destination))
                .ToList();
            if (options.FirstOrDefault(o => o.Id == "advised")?.Command is MoveCommand advised)
                claimed.Add(advised.Destination);
            if (kept.Count != options.Count) candidates[i] = (unit, kept);
        }

        // Built once, so every batch sees the same state, taken before any queued command runs.
        var header = Prompt(engine, task) + "\n";
        // Thirty candidates make three requests, of 12, 12 and 6 units.
        for (var start = 0; start < candidates.Count; start += BatchSize)
        {
            var batch = candidates.Skip(start).Take(BatchSize).ToList();
            var chosen = await RequestAssignmentsAsync(engine, header, batch, cancellationToken);
            foreach (var (unit, options) in batch)
            {
                // An option counts only if the model named this unit and an id offered to it; a
                // missing unit, an unknown id or a failed request falls back.
                var option = chosen != null && chosen.TryGetValue(unit.Id, out var optionId)
                    ? options.FirstOrDefault(o => o.Id == optionId)
                    : null;
                if (option != null)
                {
                    // Hold and none carry no command, so choosing them queues nothing.
                    if (option.Command != null) _queue.Enqueue(option.Command);
                }
                else
                {
                    FallbackDecisions++;
                    AiCommand recommended = engine.Phase == GamePhase.Movement
                        ? _fallback.MoveFor(engine, unit)
                        : _fallback.ActionFor(engine, unit);
                    if (recommended != null) _queue.Enqueue(recommended);
                }
            }
        }
    }

    private async Task<Dictionary<int, string>> RequestAssignmentsAsync(GameEngine engine, string header,
        IReadOnlyList<(UnitState unit, IReadOnlyList<LlmOption> options)> batch, CancellationToken cancellationToken)
    {
        try
        {
            var prompt = header + "## Options\nChoose one option for each of these units:\n" + LlmPrompts.DescribeOptions(engine, batch);
            var answer = await AskAsync(prompt, "assignments", LlmPrompts.AssignmentSchema(), cancellationToken);
            var result = new Dictionary<int, string>();
            // A missing array gives no assignments, and every unit in the batch then falls back.
            foreach (var item in answer["assignments"]?.AsArray() ?? new JsonArray())
            {
                var unitId = item?["unitId"]?.GetValue<int>();
                var optionId = unitId.HasValue ? item["optionId"]?.GetValue<string>() : null;
                // Entries lacking a unitId or optionId are skipped; a repeated unit id keeps its
                // last entry.
                if (unitId.HasValue && optionId != null) result[unitId.Value] = optionId;
            }
            // A value of the wrong JSON type throws from GetValue and is handled below as a failed
            // request.
            ModelDecisions++;
            return result;
        }
        catch (Exception exception) when (exception is not LlmUnavailableException &&
            !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            // Null tells PlanUnitsAsync to hand the whole batch to SimpleAi.
            Fail(exception);
            return null;
        }
    }

    private async Task PlanBuildsAsync(GameEngine engine, CancellationToken cancellationToken)
    {
        var me = engine.CurrentPlayer;
        var factories = engine.Buildings.Where(b => b.Owner == me.Index && engine.CanBuildAt(b)).ToList();
        // Without a factory able to build, no request is sent.
        if (factories.Count == 0) return;

        var lines = factories.Select(f =>
        {
            // Only types the whole budget covers and that can attack or capture are listed.
            var affordable = engine.BuildableTypes(f)
                .Where(t => t.Cost <= me.Budget && (t.CanAttack || t.CanCapture))
                .Select(t => $"{t.Id} ({t.Name}, {t.Class}, cost {t.Cost})");
            return $"factory {f.Id} ({f.FactoryDomain}) at {f.Position}: {string.Join("; ", affordable)}";
        }).ToList();

        try
        {
            var prompt = Prompt(engine,
                """
                ## Task
                End of your action turn: decide which units to build with the available budget (you may build nothing), and
                rewrite your strategy notebook with what happened this round. Keep enough capture units, answer enemy air
                units with anti-air, and save budget if that serves your plan. Build only what the list below offers.
                Answer with this JSON object and nothing else:
                {"strategy": "<notebook text>", "orders": [{"factoryId": <integer>, "typeId": "<type id>"}, ...]}
                """) + "\n## Factories and affordable unit types\n" + string.Join("\n", lines);
            var answer = await AskAsync(prompt, "build_orders", LlmPrompts.BuildSchema(), cancellationToken);
            Remember(answer);

            // Orders draw on a running budget: with 10000 and orders costing 7000 then 4000, the
            // first is kept and the second skipped.
            var budget = me.Budget;
            var slotsUsed = new Dictionary<int, int>();
            foreach (var order in answer["orders"]?.AsArray() ?? new JsonArray())
            {
                // Factories are looked up only among those offered, so orders for other buildings
                // are dropped.
                var factory = factories.FirstOrDefault(f => f.Id == order?["factoryId"]?.GetValue<int>());
                var typeId = order?["typeId"]?.GetValue<string>();
                if (factory == null || typeId == null) continue;

                // The type is checked against what this factory can build, not against the list
                // shown.
                var type = engine.BuildableTypes(factory).FirstOrDefault(t => t.Id == typeId);
                slotsUsed.TryGetValue(factory.Id, out var used);
                // A factory takes new units only while the slots taken on its tile (cargo
                // included) plus those ordered here stay under 6.
                if (type == null || type.Cost > budget || engine.OccupiedSlots(factory.Position) + used >= Rules.BuildingSlots) continue;

                budget -= type.Cost;
                slotsUsed[factory.Id] = used + 1;
                _queue.Enqueue(new BuildCommand(factory.Id, typeId, null));
            }
            ModelDecisions++;
        }
        catch (Exception exception) when (exception is not LlmUnavailableException &&
            !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            Fail(exception);
            // A failed build request is replaced by at most one SimpleAi build order.
            FallbackDecisions++;
            var order = SimpleAi.BuildFor(engine, me.Index);
            if (order != null) _queue.Enqueue(order);
        }
    }

    private async Task<JsonNode> AskAsync(string prompt, string schemaName, JsonObject schema, CancellationToken cancellationToken)
    {
        // Attempts count from 1; passing errors retry until the third attempt, then the request is
        // given up for good.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Each try gets its own copy of the schema; the progress callback stores the live
                // prompt size and character count that TurnTokens reads.
                var request = new LlmRequest(_model, _system, _context, prompt, schemaName, schema.DeepClone().AsObject(),
                    StreamReasoning ? new Action<string>(piece => ReasoningText?.Invoke(piece)) : null,
                    schemaName == "assignments" ? _moveReasoning : null,
                    (input, chars) =>
                    {
                        Interlocked.Exchange(ref _liveInput, input.GetValueOrDefault());
                        Interlocked.Exchange(ref _liveChars, chars);
                    });
                ReasoningStarted?.Invoke(schemaName);
                IsThinking = true;
                var started = Stopwatch.GetTimestamp();
                Interlocked.Exchange(ref _liveStart, started);

                JsonNode answer;
                try
                {
                    answer = await _client.ChatJsonAsync(request, cancellationToken);
                }
                finally
                {
                    // Runs even when the client throws, so the clock and live readings are always
                    // reset after a failed or cancelled try.
                    IsThinking = false;
                    var took = Stopwatch.GetTimestamp() - started;
                    Interlocked.Exchange(ref _liveStart, 0);
                    Interlocked.Add(ref _turnTicks, took);
                    AnswerSeconds += (double)took / Stopwatch.Frequency;
                    Interlocked.Exchange(ref _liveInput, 0);
                    Interlocked.Exchange(ref _liveChars, 0);
                }

                // Usage is read from the client after each answer; when it reports none, the
                // totals stay as they were.
                var usage = _client.LastUsage;
                if (usage != null)
                {
                    Interlocked.Add(ref _turnInput, usage.InputTokens);
                    Interlocked.Add(ref _turnOutput, usage.OutputTokens);
                    InputTokens += usage.InputTokens;
                    OutputTokens += usage.OutputTokens;
                    CachedTokens += usage.CachedTokens;
                    Log?.Invoke($"{schemaName}: {usage.InputTokens} input tokens, {usage.CachedTokens} from cache, {usage.CacheWriteTokens} written to cache, {usage.OutputTokens} output");
                }
                return answer;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is not LlmUnavailableException)
            {
                // Once the token is cancelled nothing is caught here, so cancellation always
                // reaches the caller.
                var kind = LlmErrors.Classify(exception);
                // An unusable answer is rethrown without retrying; the planners catch it and fall
                // back for that request only.
                if (kind == LlmErrorKind.InvalidAnswer)
                    throw;

                LastError = exception.Message;
                // Permanent errors, or a third failed attempt, become LlmUnavailableException, which
                // every planner lets through so NextCommandAsync stops the player.
                if (kind == LlmErrorKind.Permanent || attempt >= LlmErrors.MaxAttempts)
                    throw new LlmUnavailableException(new LlmFailure(kind, exception, attempt));

                Log?.Invoke($"LLM try {attempt} failed, retrying: {exception.Message}");
                // The wait grows with each attempt: with the default 3 seconds, 3 and then 6.
                await Task.Delay(_retryDelay * attempt, cancellationToken);
            }
        }
    }

    private void Fail(Exception exception)
    {
        // Records the error while play goes on with fallback choices.
        LastError = exception.Message;
        Log?.Invoke($"LLM failed: {exception.Message}");
    }

    private IReadOnlyList<LlmOption> MovementOptions(GameEngine engine, UnitState unit)
    {
        var reach = engine.GetReachable(unit);
        // Hold always comes first; while the unit is conquering a building, its text says that
        // staying completes the capture.
        var options = new List<LlmOption>
        {
            new("hold", engine.IsConquering(unit)
                ? $"stay in the {engine.BuildingAt(unit.Position).Type} to conquer it at the end of the enemy's next action turn" : "stay where you are"),
        };

        // With nowhere to go only hold remains, and PlanUnitsAsync then leaves the unit out.
        if (reach.Paths.Count == 0 && reach.Strikes.Count == 0) return options;

        var advised = _fallback.MoveFor(engine, unit);
        // Offered only when SimpleAi has a move; its destination is skipped later among the
        // ordinary moves.
        if (advised != null) options.Add(new LlmOption("advised", $"move to {advised.Destination} (staff recommendation)",
            advised));

        // The strongest strikes, listed before the ordinary moves.
        foreach (var (destination, strike) in reach.Strikes.OrderByDescending(s => engine.CalculateDamage(unit.Type, engine.FindUnit(s.Value.TargetId)).Total).Take(4))
        {
            // Strike ids carry the target's id, as s12 for unit 12, and a strike is a move onto
            // the strike tile; at most four are listed, strongest first.
            var target = engine.FindUnit(strike.TargetId);
            var damage = engine.CalculateDamage(unit.Type, target).Total;
            options.Add(new LlmOption($"s{target.Id}",
                $"strike {target.Type.Name} at {destination}: {damage} damage, target health after {Math.Max(0, target.Health - damage)}; your drone is used up",
                new MoveCommand(unit.Id, destination)));
        }

        // Strikes can exist without ordinary paths, so this check comes after them.
        if (reach.Paths.Count == 0) return options;

        // Buildings and visible enemy units the unit could head for.
        var known = new List<(string kind, HexCoord place)>();
        // Every building counts whatever its owner, while enemy units count only when visible to
        // this unit's owner.
        foreach (var building in engine.Buildings)
        {
            var side = building.Owner is { } owner
                ? (engine.AreAllied(owner, unit.Owner) ? "friendly" : "enemy") : "neutral";
            known.Add(($"{side} {building.Type} at {building.Position}", building.Position));
        }
        foreach (var enemy in engine.Units.Where(u => !engine.AreAllied(u.Owner, unit.Owner) && !engine.IsHidden(u, unit.Owner)))
            known.Add(($"enemy {enemy.Type.Name} at {enemy.Position}", enemy.Position));

        // Each is offered through the reachable tile nearest to it, the closest ones first.
        var relevant = known.Select(item => (item.kind, item.place,
                nearest: reach.Paths.Keys.MinBy(h => h.DistanceTo(item.place))))
            .OrderBy(item => item.nearest.DistanceTo(item.place))
            .ThenBy(item => item.place.DistanceTo(unit.Position));

        // Several targets can share a nearest tile, and each tile is offered only once.
        var offered = new HashSet<HexCoord>();
        foreach (var (kind, place, nearest) in relevant)
        {
            // The cap counts every option: hold, advised and four strikes already make 6, leaving
            // no room for ordinary moves.
            if (options.Count >= MaxOptionsPerUnit) break;
            if (nearest == advised?.Destination || !offered.Add(nearest)) continue;

            var where = nearest == place ? "onto" : $"{nearest.DistanceTo(place)} tiles from";
            // Ids follow the list position: after hold, advised and one strike, the first ordinary
            // move is m3.
            options.Add(new LlmOption($"m{options.Count}", $"move to {nearest}, {where} {kind}",
                new MoveCommand(unit.Id, nearest)));
        }

        return options;
    }

    private IReadOnlyList<LlmOption> ActionOptions(GameEngine engine, UnitState unit)
    {
        // Action options have no cap like MaxOptionsPerUnit, and a unit left with only "none" is
        // dropped by PlanUnitsAsync.
        var options = new List<LlmOption> { new("none", "do nothing") };

        if (engine.CanRepairSelf(unit))
            options.Add(new LlmOption("repair", $"repair this unit to full health (costs {GameEngine.RepairCost(unit.Type)})",
                new RepairSelfCommand(unit.Id)));
        // Up to two adjacent allies, weakest first.
        foreach (var ally in engine.RepairTargets(unit).OrderBy(t => t.Health).Take(2))
            options.Add(new LlmOption($"r{ally.Id}", $"repair adjacent {ally.Type.Name} (health {ally.Health}, free)",
                new RepairOtherCommand(unit.Id, ally.Id)));

        foreach (var (id, description, command) in SimpleAi.EngineerOptions(engine, unit))
            options.Add(new LlmOption(id, description, command));

        // Up to five attacks with the highest previewed damage, each described with the preview's
        // numbers and any counterattack.
        var attacks = engine.AttackTargets(unit)
            .Select(target => (target, preview: engine.PreviewAttack(unit, target)))
            .OrderByDescending(t => t.preview.Damage.Total).Take(5);
        foreach (var (target, preview) in attacks)
        {
            var counter = preview.HasCounter ? $", counterattack {preview.CounterDamage.Total} damage to you" : ", no counterattack";
            options.Add(new LlmOption($"a{target.Id}",
                $"attack {target.Type.Name} at {target.Position}: {preview.Damage.Total} damage, target health after {preview.TargetHealthAfter}{counter}",
                new AttackCommand(unit.Id, target.Id)));
        }

        return options;
    }
}
