/*
 * Plays both model services for the test run. Each request's body is read whole, its key is
 * checked, and its path and headers choose a 401, a model list, one model's metadata, an empty
 * model details reply, a scripted failure, or a decision answer. A request counts as
 * Anthropic-shaped when it carries the anthropic-version header, and as OpenAI-shaped otherwise.
 * Decision requests are recorded into the shared Schemas, Prompts, Systems and Reasoning lists
 * under a lock on Schemas. Answer then builds the scripted decision, which goes out either as one
 * JSON body or as a list of frames written by StreamAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Terrain.Game;

public partial class AutoTest
{
    /// <summary>
    /// A local HTTP server that stands in for the language model services during the tests.
    /// </summary>
    private sealed partial class StandInServer : IDisposable
    {
        public const string Url = "http://localhost:17234";
        public const string OpenAiModel = "stand-in-model";
        public const string ClaudeModel = "stand-in-claude";

        private readonly HttpListener _listener = new();
        private readonly string _key;
        private readonly Task _loop;
        private int _requests;
        private int _unauthorized;
        private int _notebook;

        public int Requests => _requests;
        public int Unauthorized => _unauthorized;
        public int ModelListDelayMs { get; set; }
        public int FailStatus { get; set; }
        public int Streamed { get; private set; }
        public int StreamDelayMs { get; set; }
        public string? ReasoningText { get; set; }
        public HashSet<string> Schemas { get; } = new();
        public HashSet<string> Reasoning { get; } = new();
        public HashSet<string> Systems { get; } = new();
        public List<string> Prompts { get; } = new();

        public StandInServer(string key)
        {
            _key = key;
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _loop = Task.Run(LoopAsync);
        }

        /// <summary>
        /// Stop makes the pending GetContextAsync throw, which ends LoopAsync. Dispose waits up to
        /// five seconds for the loop before Close releases the listener.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
            _loop.Wait(TimeSpan.FromSeconds(5));
            _listener.Close();
        }

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    break;
                }

                // Not awaited, so a slow or delayed answer never blocks accepting the next
                // request.
                _ = Task.Run(() => AnswerAsync(context));
            }
        }
    }

    /// A scripted stand-in for the commander's model, used by the automated test run. It answers
    /// in two shapes, the OpenAI-shaped one and the Anthropic-shaped one, and records what each
    /// request asked so the tests can check both wires end to end.
    private sealed partial class StandInServer : IDisposable
    {
        private async Task AnswerAsync(HttpListenerContext context)
        {
            // Counted before the key check, so rejected requests are counted too.
            Interlocked.Increment(ref _requests);
            string body;
            using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                body = await reader.ReadToEndAsync();
            // The shape is chosen only by this header's presence, whatever the path.
            bool claude = context.Request.Headers["anthropic-version"] != null;
            // Anthropic's key goes in `x-api-key`; OpenAI's in an Authorization bearer.
            var authorisation = context.Request.Headers["x-api-key"]
                                ?? context.Request.Headers["Authorization"]?.Replace("Bearer ", "");
            // A 401 never sets the reply, so a rejected request gets this empty object as its
            // body.
            string reply = "{}";
            // With neither header present, authorisation is null and fails this test. Replace
            // strips every "Bearer " in the value, not just a leading one.
            if (authorisation != _key)
            {
                Interlocked.Increment(ref _unauthorized);
                context.Response.StatusCode = 401;
            }
            else if (context.Request.Url!.AbsolutePath == "/api/v1/models")
            {
                // LM Studio's native list carries each model's reasoning options instead.
                await Task.Delay(ModelListDelayMs);
                // This exact path is tested ahead of the general "/models" suffix below, which it
                // would also match. Its single entry takes its key from OpenAiModel and offers
                // reasoning as off or on, with on as the default.
                reply = "{\"models\":[{\"type\":\"llm\",\"key\":\"MODEL_ID\",\"capabilities\":{\"vision\":false,\"trained_for_tool_use\":true,\"reasoning\":{\"allowed_options\":[\"off\",\"on\"],\"default\":\"on\"}}}]}"
                    .Replace("MODEL_ID", OpenAiModel);
            }
            else if (context.Request.Url.AbsolutePath == "/api/show")
            {
                // Ollama's model details: the empty reply names no capabilities, so a client goes
                // on to LM Studio's model lists.
            }
            else if (claude && context.Request.Url.AbsolutePath.EndsWith("/models/" + ClaudeModel, StringComparison.Ordinal))
                // A single model's metadata, with its capabilities.
                reply = "{\"id\":\"MODEL_ID\",\"type\":\"model\",\"display_name\":\"Stand-in\",\"created_at\":\"2026-01-01T00:00:00Z\",\"max_input_tokens\":200000,\"max_tokens\":64000,\r\n \"capabilities\":{\"effort\":{\"supported\":true,\"low\":{\"supported\":true},\"medium\":{\"supported\":true},\"high\":{\"supported\":true},\"xhigh\":{\"supported\":false},\"max\":{\"supported\":true}},\r\n                 \"thinking\":{\"supported\":true,\"types\":{\"adaptive\":{\"supported\":true},\"enabled\":{\"supported\":false}}}}}"
                    .Replace("MODEL_ID", ClaudeModel);
            else if (context.Request.Url.AbsolutePath.EndsWith("/models", StringComparison.Ordinal))
            {
                // Both list shapes wait ModelListDelayMs before replying, as the native list does.
                await Task.Delay(ModelListDelayMs);
                // The model list in either shape; OpenAI's lists an embedding model beside the chat one.
                reply = claude
                    ? "{\"data\":[{\"id\":\"stand-in-claude\",\"type\":\"model\",\"display_name\":\"Stand-in\",\"created_at\":\"2026-01-01T00:00:00Z\"}],\"has_more\":false,\"first_id\":\"stand-in-claude\",\"last_id\":\"stand-in-claude\"}"
                    : "{\"data\":[{\"id\":\"stand-in-model\"},{\"id\":\"text-embedding-x\"}]}";
            }
            else if (FailStatus != 0)
            {
                // A nonzero FailStatus fails every decision request in either shape, while model
                // listings still answer normally. The error body is the same insufficient_quota
                // object whichever shape asked.
                context.Response.StatusCode = FailStatus;
                reply = "{\"error\":{\"message\":\"Insufficient credit: the account balance is used up.\",\"type\":\"insufficient_quota\"}}";
            }
            else if (claude)
            {
                // Anthropic's shape: `output_config.format.schema` where OpenAI's `response_format`
                // sits, and the prompt in `messages[0].content`, a string or text blocks, where
                // OpenAI's rides in the second message. The schema's properties tell what was asked.
                var request = JsonNode.Parse(body)!;
                // The property tests run in order, so a schema with both ok and focusX reads as
                // connection_test, and any schema matching none of them is treated as assignments.
                var properties = request["output_config"]!["format"]!["schema"]!["properties"]!.AsObject();
                string schema =
                    properties.ContainsKey("ok") ? "connection_test"
                    : properties.ContainsKey("focusX") ? "strategy"
                    : properties.ContainsKey("orders") ? "build_orders"
                    : "assignments";
                // Text blocks are joined with a blank line between them. For example, blocks "A"
                // and "B" give the prompt "A\n\nB".
                var content = request["messages"]![0]!["content"]!;
                string prompt = content is JsonArray turns
                    ? string.Join("\n\n", turns.Select(turn => (string)turn!["text"]!))
                    : (string)content!;
                // Schemas doubles as the one lock for every recorded list, here and in Answer,
                // because requests can be answered on several tasks at once.
                lock (Schemas)
                {
                    // Count the cache breakpoints the prompt's text blocks carry.
                    CacheMarks += content is JsonArray all
                        ? all.Count(turn => turn?["cache_control"] != null) : 0;
                    // Record the thinking type and effort asked for, where an effort was given.
                    var effort = request["output_config"]?["effort"];
                    // For a string effort the entry reads like "claude:adaptive:high". With no
                    // thinking object the middle is empty, as in "claude::high".
                    if (effort != null)
                        Reasoning.Add($"claude:{request["thinking"]?["type"]}:{effort}");
                    // The system prompt is kept as its JSON text, so a plain string and a block
                    // array stay distinguishable. Connection tests are not recorded here.
                    if (schema != "connection_test")
                        Systems.Add("claude:" + request["system"]!.ToJsonString());
                }
                // Answer records the schema and prompt under the "claude" prefix before building
                // the decision.
                var decision = Answer(schema, prompt, "claude");
                if (request["stream"]?.GetValue<bool>() ?? false)
                {
                    // The event shape: each frame its own `event:` line, text streamed as blocks of
                    // `content_block_delta` frames, reasoning as its own block first.
                    Streamed++;
                    // The reply echoes back whatever model the request named.
                    string model = request["model"]!.GetValue<string>();
                    // Each frame is an event line, a data line holding the object's JSON, and a
                    // blank line.
                    string Event(string name, JsonObject data) => $"event: {name}\ndata: {data.ToJsonString()}\n\n";
                    // The message opens with an empty content array, and the thinking block then
                    // starts at index 0.
                    var pieces = new List<string>
                    {
                        Event("message_start", new JsonObject { ["type"] = "message_start", ["message"] =
                            new JsonObject { ["id"] = "msg_stand_in", ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                                ["content"] = new JsonArray(), ["stop_reason"] = null, ["stop_sequence"] = null,
                                ["usage"] = new JsonObject { ["input_tokens"] = 1, ["output_tokens"] = 1 } } }),
                        Event("content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = 0,
                            ["content_block"] = new JsonObject { ["type"] = "thinking", ["thinking"] = "", ["signature"] = "" } }),
                    };
                    // Split word by word, so the accumulation is exercised rather than handed a
                    // whole block in one frame.
                    foreach (string word in ("Considering the " + schema + " for the stand-in model. ")
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        pieces.Add(Event("content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = 0,
                            ["delta"] = new JsonObject { ["type"] = "thinking_delta", ["thinking"] = (word == "Considering" ? "**Considering**" : word == "stand-in" ? "`stand-in`" : word) + " " } }));
                    pieces.Add(Event("content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 0 }));
                    pieces.Add(Event("content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = 1,
                        ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } }));
                    // The whole decision JSON arrives as one text delta in block 1.
                    pieces.Add(Event("content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = 1,
                        ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = decision.ToJsonString() } }));
                    pieces.Add(Event("content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 1 }));
                    // The closing frames give the stop reason end_turn, then message_stop.
                    pieces.Add(Event("message_delta", new JsonObject { ["type"] = "message_delta",
                        ["delta"] = new JsonObject { ["stop_reason"] = "end_turn", ["stop_sequence"] = null },
                        ["usage"] = new JsonObject { ["output_tokens"] = 5 } }));
                    pieces.Add(Event("message_stop", new JsonObject { ["type"] = "message_stop" }));
                    // StreamAsync closes the response itself, so the method returns here and skips
                    // the buffered write at the end.
                    await StreamAsync(context, pieces);
                    return;
                }
                // Unstreamed, the decision travels as a JSON string inside a single text block.
                reply = new JsonObject
                {
                    ["id"] = "msg_stand_in",
                    ["type"] = "message",
                    ["role"] = "assistant",
                    ["model"] = request["model"]!.GetValue<string>(),
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = decision.ToJsonString() }),
                    ["stop_reason"] = "end_turn",
                    ["stop_sequence"] = null,
                    ["usage"] = new JsonObject { ["input_tokens"] = 1, ["output_tokens"] = 1 }
                }.ToJsonString();
            }
            else
            {
                var request = JsonNode.Parse(body)!;
                // Unlike the Anthropic branch, this shape names its schema directly, so no
                // properties need inspecting.
                string schema = (string)request["response_format"]!["json_schema"]!["name"]!;
                lock (Schemas)
                {
                    // A string effort is recorded as, for example, "openai:high".
                    if (request["reasoning_effort"] is { } effort)
                        Reasoning.Add($"openai:{effort}");
                    if (schema != "connection_test")
                        Systems.Add("openai:" + request["messages"]![0]!["content"]!.ToJsonString());
                }
                var decision = Answer(schema, (string)request["messages"]![1]!["content"]!, "openai");
                if (request["stream"]?.GetValue<bool>() ?? false)
                {
                    // The SSE shape: pieces of the message carried as `delta.content` over `data:`
                    // lines, ending on the literal `data: [DONE]`.
                    Streamed++;
                    // Every frame wraps its delta in a choices array of one.
                    string Frame(JsonObject delta) =>
                        "data: " + new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = delta }) }.ToJsonString() + "\n\n";
                    var pieces = new List<string>();
                    // Reasoning rides its own streaming key first, line by line when the test has
                    // set its text, word by word otherwise.
                    if (ReasoningText != null)
                    {
                        // A ReasoningText of "a\nb" gives the frames "a\n" and "b\n". A trailing
                        // newline yields one last frame of just "\n".
                        foreach (string paragraph in ReasoningText.Split('\n'))
                            pieces.Add(Frame(new JsonObject { ["reasoning_content"] = paragraph + "\n" }));
                    }
                    else
                        foreach (string word in ("Considering the " + schema + " for the stand-in model. ").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            pieces.Add(Frame(new JsonObject { ["reasoning_content"] = (word == "Considering" ? "**Considering**" : word == "stand-in" ? "`stand-in`" : word) + " " }));
                    // The decision comes after all the reasoning frames, whole, in a single
                    // content delta.
                    pieces.Add(Frame(new JsonObject { ["content"] = decision.ToJsonString() }));
                    // The usage frame carries an empty choices array, so it holds no delta.
                    pieces.Add("data: " + new JsonObject { ["choices"] = new JsonArray(), ["usage"] = new JsonObject { ["prompt_tokens"] = 1, ["completion_tokens"] = 1 } }.ToJsonString() + "\n\n");
                    pieces.Add("data: [DONE]\n\n");
                    await StreamAsync(context, pieces);
                    return;
                }
                reply = new JsonObject
                {
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["message"] = new JsonObject { ["content"] = decision.ToJsonString() }
                    })
                }.ToJsonString();
            }
            // This same write path sends the 401 body, the lists, the failure error and unstreamed
            // answers, all labelled application/json.
            byte[] buffer = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(buffer);
            context.Response.Close();
        }

        /// <summary>
        /// The response is chunked, and each piece is flushed on its own so it leaves as a separate
        /// frame. A positive StreamDelayMs pauses after every piece, the last one included, before
        /// the response is closed.
        /// </summary>
        private async Task StreamAsync(HttpListenerContext context, List<string> pieces)
        {
            context.Response.ContentType = "text/event-stream";
            context.Response.SendChunked = true;
            foreach (string piece in pieces)
            {
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(piece));
                await context.Response.OutputStream.FlushAsync();
                if (StreamDelayMs > 0) await Task.Delay(StreamDelayMs);
            }
            context.Response.Close();
        }

        /// Cache breakpoints the Anthropic-shaped prompts carried, counted over the run.
        public int CacheMarks { get; private set; }

        /// <summary>
        /// Records the request under "api:schema" along with its prompt, then builds the scripted
        /// decision for that schema.
        /// </summary>
        private JsonObject Answer(string schema, string prompt, string api)
        {
            lock (Schemas)
            {
                Schemas.Add(api + ":" + schema);
                Prompts.Add(prompt);
            }
            switch (schema)
            {
                case "connection_test":
                    return new JsonObject { ["ok"] = true };
                case "strategy":
                    // _notebook is shared by the strategy and build_orders answers and is
                    // incremented before use. Successive answers therefore read "Notebook 1",
                    // "Notebook 2", and so on across both kinds.
                    return new JsonObject { ["strategy"] = "Advance. Notebook " + ++_notebook + ".",
                                            ["priority"] = "attack_headquarters",
                                            ["focusX"] = 1, ["focusY"] = 1 };
                case "build_orders":
                    // A stand-in advisor that orders the first offered type at the first factory listed.
                    var offer = System.Text.RegularExpressions.Regex.Match(prompt, @"factory (\d+) \(\w+\) at [^:]+: (\w+) ");
                    var orders = new JsonArray();
                    // Only the first match counts. For example, "factory 3 (land) at 4,5: tank "
                    // gives factoryId 3 and typeId "tank". With no match, the orders array stays
                    // empty.
                    if (offer.Success)
                        orders.Add(new JsonObject { ["factoryId"] = int.Parse(offer.Groups[1].Value), ["typeId"] = offer.Groups[2].Value });
                    return new JsonObject { ["strategy"] = "Built. Notebook " + ++_notebook + ".", ["orders"] = orders };
                default:
                    // A stand-in for the decision model: each unit takes the last option listed
                    // for it, unless an advised or capture option came first.
                    string relevant = prompt.Substring(prompt.IndexOf("Choose one option", StringComparison.Ordinal));
                    // Only text from the first "Choose one option" onward is scanned.
                    var assignments = new JsonArray();
                    int unit = 0;
                    string pick = null;
                    // A unit is added only once an option has been picked, so a unit with no
                    // option lines gets no assignment.
                    void Flush()
                    {
                        if (pick != null)
                            assignments.Add(new JsonObject { ["unitId"] = unit, ["optionId"] = pick });
                    }
                    foreach (var line in relevant.Split('\n'))
                    {
                        // A line starting "unit 7:" ends the previous unit and begins unit 7 with
                        // no pick.
                        var unitHeader = System.Text.RegularExpressions.Regex.Match(line, @"^unit (\d+):");
                        if (unitHeader.Success)
                        {
                            Flush();
                            unit = int.Parse(unitHeader.Groups[1].Value);
                            pick = null;
                        }
                        else
                        {
                            // Each indented option line overwrites the pick until "advised" or
                            // "capture" is taken, after which the pick stays fixed. For example,
                            // options advised, hold, attack give advised, while hold, attack gives
                            // attack.
                            var option = System.Text.RegularExpressions.Regex.Match(line, @"^\s+(\w+): ");
                            if (option.Success && pick != "advised" && pick != "capture")
                                pick = option.Groups[1].Value;
                        }
                    }
                    // The last unit has no following header to trigger Flush, so it is flushed
                    // here.
                    Flush();
                    return new JsonObject { ["assignments"] = assignments };
            }
        }
    }
}
