/*
 * LlmAi against an OpenAI-compatible chat server that the test runs on 127.0.0.1, reached through
 * LlmProviders.CreateClient: a planned turn from the server's answers, and a failing server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Terrain.Core;
using Terrain.Core.Ai;
using Xunit;

namespace Terrain.Tests;

/// <summary>An OpenAI-compatible chat server on 127.0.0.1 that answers with <c>answer(schema, prompt)</c>.</summary>
sealed class CoreChatServer : IDisposable
{
    readonly HttpListener _listener = new();
    /// <summary>
    /// Counted with Interlocked on the listener task; the tests read it only after awaiting the
    /// AI's requests.
    /// </summary>
    public int Requests;

    public CoreChatServer(Func<string, string, (int Status, string Content)> answer)
    {
        // Port 0 lets the system pick a free port; the probe is stopped so that HttpListener can
        // bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/v1";
        probe.Stop();
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The loop runs in the background for the server's life, taking one request at a time.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Interlocked.Increment(ref Requests);
                var body = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!;
                // Defaults used when answer throws: the request then gets a 500 whose body is the
                // exception's message.
                var (status, content) = (500, "");
                // answer gets the json_schema name from response_format and the content of the
                // second message in the chat.
                try { (status, content) = answer(body["response_format"]!["json_schema"]!["name"]!.GetValue<string>(),
                    body["messages"]![1]!["content"]!.GetValue<string>()); }
                catch (Exception e) { content = e.Message; }
                // Any status other than 200 sends content as the raw body. A 200 wraps it in a
                // chat completion that reports 10 prompt and 5 completion tokens per reply.
                var reply = status != 200 ? content : new JsonObject
                {
                    ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content } }),
                    ["usage"] = new JsonObject { ["prompt_tokens"] = 10, ["completion_tokens"] = 5 },
                }.ToJsonString();
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    /// <summary>
    /// Closing the listener clears IsListening, which ends the loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}

public class CoreLlmTests
{
    /// <summary>
    /// Asks for commands until the AI returns null, executing each at once and requiring the engine
    /// to accept it, so later requests see the board those commands produced.
    /// </summary>
    static async Task<List<AiCommand>> TurnAsync(LlmAi ai, GameEngine engine)
    {
        var commands = new List<AiCommand>();
        while (await ai.NextCommandAsync(engine, CancellationToken.None) is { } command)
        {
            commands.Add(command);
            Assert.True(AiCommandExecutor.Execute(engine, command).Ok);
        }
        return commands;
    }

    [Fact]
    public async Task LlmAiPlaysATurnFromTheServersAnswers()
    {
        // The server holds transports, takes the last offered move of every other unit to a tile no other
        // unit took (or holds), and orders two infantry at every factory.
        var chosen = new Dictionary<int, HexCoord>();
        // The schema name picks the reply: strategy, per-unit assignments, and any other schema is
        // answered with build orders.
        using var server = new CoreChatServer((schema, prompt) => schema switch
        {
            "strategy" => (200, """{"strategy": "Take the south.", "priority": "capture_buildings", "focusX": 6, "focusY": 9}"""),
            "assignments" => (200, new JsonObject { ["assignments"] = new JsonArray(prompt[prompt.IndexOf("## Options")..].Split("\nunit ").Skip(1).Select(block =>
            {
                // A block starts with the unit's id followed by a colon.
                var id = int.Parse(block[..block.IndexOf(':')]);
                // Option lines are indented two spaces, as "  <option>: move to (x,y)"; the last
                // one whose tile no other unit has taken yet is used.
                var move = Regex.Matches(block, @"^  (\S+): move to \((\d+),(\d+)\)", RegexOptions.Multiline)
                    .LastOrDefault(m => !chosen.Any(c => c.Key != id && c.Value == CoreBoard.H(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value))))?.Groups;
                // Transports, and units with no free move, are answered with hold.
                if (move is null || block.Contains("(Transport)")) return (JsonNode)new JsonObject { ["unitId"] = id, ["optionId"] = "hold" };
                // Recording the tile keeps later units off it and lets the test compare the
                // engine's moves with these choices.
                chosen[id] = CoreBoard.H(int.Parse(move[2].Value), int.Parse(move[3].Value));
                return (JsonNode)new JsonObject { ["unitId"] = id, ["optionId"] = move[1].Value };
            }).ToArray()) }.ToJsonString()),
            _ => (200, new JsonObject { ["strategy"] = "Build infantry.", ["orders"] = new JsonArray(Regex.Matches(prompt, @"^factory (\d+) ", RegexOptions.Multiline)
                .SelectMany(m => Enumerable.Repeat(m.Groups[1].Value, 2)).Select(id => (JsonNode)new JsonObject { ["factoryId"] = int.Parse(id), ["typeId"] = "ua_infantry" }).ToArray()) }.ToJsonString()),
        });
        // Four infantry ride a truck into the factory at (2,2), which leaves it one free slot.
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_kraz", 2, 3), CoreBoard.Ua("ua_infantry", 3, 3), CoreBoard.Ua("ua_infantry", 1, 3),
            CoreBoard.Ua("ua_infantry", 2, 4), CoreBoard.Ua("ua_infantry", 3, 4), CoreBoard.Ua("ua_t64bv", 8, 4));
        var (truck, tank) = (engine.At(2, 3), engine.At(8, 4));
        // ToList fixes the set before moving, since boarding changes the units' state; each
        // infantry boards by moving onto the truck's tile.
        foreach (var infantry in engine.Units.Where(u => u.Type.Id == "ua_infantry" && u.Owner == 0).ToList())
            Assert.True(engine.Move(infantry.Id, truck.Position).Ok);
        Assert.True(engine.Move(truck.Id, CoreBoard.H(2, 2)).Ok);

        var ai = new LlmAi(LlmProviders.CreateClient(new LlmSettings("custom", server.Url, "key", "model")), "model", TimeSpan.FromMilliseconds(1));
        // The passengers are not offered and the truck holds, so the tank's move is the only
        // command of the turn.
        var move = Assert.IsType<MoveCommand>(Assert.Single(await TurnAsync(ai, engine)));
        Assert.Equal((tank.Id, chosen[tank.Id]), (move.UnitId, move.Destination));
        Assert.Equal(chosen[tank.Id], tank.Position);
        // Two decisions come from the model (the truck's hold and the tank's move), none fall
        // back, and 20 input tokens match two replies of 10 prompt tokens each.
        Assert.Equal(("Take the south.", 2, 0, 20L), (ai.Strategy, ai.ModelDecisions, ai.FallbackDecisions, ai.InputTokens));

        // Two infantry are ordered, but with the truck's cargo only one slot is left.
        engine.Until(GamePhase.Action, 0);
        // Of the two orders only one fits: truck, four passengers and the new infantry fill the
        // factory, which is the 6 checked next.
        Assert.Equal(new BuildCommand(3, "ua_infantry", null), Assert.Single(await TurnAsync(ai, engine)));
        // The build answer's own strategy text replaces the earlier one.
        Assert.Equal(("Build infantry.", 6), (ai.Strategy, engine.OccupiedSlots(CoreBoard.H(2, 2))));

        // Next round the passengers are the model's to move as well.
        engine.Until(GamePhase.Movement, 0);
        // Cleared so that this turn's choices alone are compared with its moves.
        chosen.Clear();
        // Copied first, because units that leave the truck drop out of its Cargo.
        var passengers = truck.Cargo.ToList();
        var moves = (await TurnAsync(ai, engine)).Cast<MoveCommand>().ToList();
        Assert.Contains(passengers, p => !p.IsCargo);
        // Every move the engine carried out matches the tile the server chose for that unit, and
        // no unit moves without a choice.
        Assert.Equal(chosen.OrderBy(c => c.Key), moves.Select(m => KeyValuePair.Create(m.UnitId, m.Destination)).OrderBy(c => c.Key));
        Assert.Null(ai.Failure);
    }

    /// <summary>
    /// A 401 stops after one request; a 500 is retried until LlmErrors.MaxAttempts requests have
    /// failed.
    /// </summary>
    [Theory]
    [InlineData(401, LlmErrorKind.Permanent, 1)]
    [InlineData(500, LlmErrorKind.Transient, LlmErrors.MaxAttempts)]
    public async Task AFailingServerStopsTheModelWithItsKind(int status, LlmErrorKind kind, int attempts)
    {
        using var server = new CoreChatServer((_, _) => (status, """{"error": {"message": "no"}}"""));
        var engine = CoreBoard.Create(CoreBoard.Ua("ua_t64bv", 8, 4));
        var ai = new LlmAi(LlmProviders.CreateClient(new LlmSettings("custom", server.Url, "key", "model")), "model", TimeSpan.FromMilliseconds(1));

        // When the model fails the AI returns no command rather than throwing.
        Assert.Null(await ai.NextCommandAsync(engine, CancellationToken.None));
        // The attempts recorded on the failure equal the requests the server actually received.
        Assert.Equal((kind, attempts, attempts), (ai.Failure!.Kind, ai.Failure.Attempts, server.Requests));
        Assert.Equal(LlmErrors.Classify(ai.Failure.Error), ai.Failure.Kind);
        engine.Until(GamePhase.Movement, 0);
        // Once stopped, the AI makes no further requests in later turns; the server count stays
        // unchanged.
        Assert.Null(await ai.NextCommandAsync(engine, CancellationToken.None));
        Assert.Equal(attempts, server.Requests);
    }
}
