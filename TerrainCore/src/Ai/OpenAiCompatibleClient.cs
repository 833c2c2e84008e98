/*
 * Sends chat requests that demand a strict JSON schema and returns the JSON object found in the
 * reply. ChatJsonAsync builds the body, SendChatAsync posts it, and a 400 that lists accepted
 * effort values is resolved through SupportedEfforts and ClosestEffort, whose pick is stored in
 * _effortCorrections so later calls send it first. The reply is read either as a
 * server-sent-events stream by ReadStreamAsync or as one JSON document, and both paths end in
 * ExtractJson and overwrite the shared LastUsage. ReasoningOptionsAsync and ListModelsAsync probe
 * the server on their own and do not touch that state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Terrain.Core.Ai;

/// <summary>
/// An OpenAI-compatible client for any provider that speaks the
/// `chat/completions` protocol (DeepSeek, Groq, Mistral, GitHub Models). It
/// asks for a strict JSON schema and also runs reasoning models whose answer
/// follows a `<think>` block.
/// </summary>
public sealed class OpenAiCompatibleClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _provider;
    private readonly string _reasoning;
    /// <summary>
    /// Maps a requested level to the value a server accepted after rejecting the first one. It is
    /// keyed by the requested level, not by model, and lives as long as the client does.
    /// </summary>
    private readonly Dictionary<string, string> _effortCorrections = [];

    public OpenAiCompatibleClient(
        string baseUrl,
        string apiKey,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null,
        string provider = "custom",
        string reasoning = "")
    {
        // The normalized base ends in the API prefix, for example "/v1". Root strips that prefix
        // back off for the non-chat probe routes.
        _baseUrl = NormalizeUrl(baseUrl);
        _provider = provider;
        _reasoning = reasoning.Trim();
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Without a caller timeout the shared LlmErrors.RequestTimeout applies. A streamed answer
        // must finish within it too.
        _http.Timeout = timeout ?? LlmErrors.RequestTimeout;
        // The Authorization header is only set for a non-blank key, so keyless local servers get
        // no header at all.
        if (!string.IsNullOrWhiteSpace(apiKey))
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey.Trim());
    }

    /// <summary>Tokens the model charged for the last answer, prompt-cache hits included.</summary>
    public LlmUsage? LastUsage { get; private set; }

    /// <summary>
    /// Accepts a root URL (`https://api.groq.com/openai`) as well as the full
    /// one, and gives a bare host the API path every compatible server expects.
    /// </summary>
    public static string NormalizeUrl(string url)
    {
        // Trimming the trailing slash first means "host/" and "host" normalize alike.
        var normalized = url.Trim().TrimEnd('/');
        if (!normalized.Contains("://", StringComparison.Ordinal))
            normalized = "http://" + normalized;
        // Only an empty or "/" path gains "/v1". A URL that already carries any path, "/v1" or
        // another, is returned as given apart from the scheme and the slash.
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri) &&
            uri.AbsolutePath is "" or "/")
            normalized += "/v1";
        return normalized;
    }

    /// <summary>
    /// Drops exactly the three characters "/v1" from the end. A base with another path is used
    /// unchanged.
    /// </summary>
    private string Root => _baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
        ? _baseUrl[..^3]
        : _baseUrl;

    private async Task<JsonNode?> GetJsonAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    // Ollama's think values are off/on/low/medium/high; JSON `think:false`
    // makes thinking models overthink, so a level is always sent as a string.
    private static string? OllamaLevel(JsonNode? value) => value?.GetValueKind() switch
    {
        JsonValueKind.True => "on",
        JsonValueKind.False => "off",
        JsonValueKind.String => value.GetValue<string>(),
        _ => null
    };

    /// <summary>
    /// Non-string items are skipped and a missing or non-array node yields an empty list, so
    /// callers can test Contains without null checks.
    /// </summary>
    private static List<string> Strings(JsonNode? array) =>
        array is JsonArray items
            ? items.Select(i => i?.GetValueKind() == JsonValueKind.String
                ? i.GetValue<string>() : null).OfType<string>().ToList()
            : [];

    /// <summary>
    /// The standard effort value each reasoning style settles on once the
    /// server names the ones it accepts; `on`/`off` are only an app-wide
    /// fallback for servers with no per-model answer to give.
    /// </summary>
    public static string EffortFor(string provider, string reasoning) => (provider, reasoning) switch
    {
        ("lmstudio", "on" or "off") => reasoning,
        (_, "off") => "none",
        (_, "on") => "medium",
        _ => reasoning
    };

    private async Task<HttpResponseMessage> SendChatAsync(
        JsonObject body, CancellationToken cancellationToken)
    {
        // Both content and message are disposed when this method returns. The returned response
        // streams its own body.
        using var content = new StringContent(
            body.ToJsonString(), Encoding.UTF8, "application/json");
        using var message = new HttpRequestMessage(
            HttpMethod.Post, _baseUrl + "/chat/completions")
        {
            Content = content
        };
        // ResponseHeadersRead hands back the response as soon as headers arrive, which lets a
        // streamed body be read fragment by fragment instead of being buffered.
        return await _http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    /// <summary>
    /// The vocabulary a server names when it rejects an effort value - anything
    /// else in the message (the ids the field accepts, say) is left out.
    /// </summary>
    public static List<string> SupportedEfforts(string error)
    {
        // Captures the text after "supported values:", "settings:" or "efforts:" up to a line
        // break or double quote. For "Supported values: 'low', 'medium', 'high'." the split and
        // trims give [low, medium, high]. Entries holding digits, hyphens or underscores fail the
        // all-letters test and are dropped.
        var match = Regex.Match(error, @"[Ss]upported (?:values|settings|efforts)\s*:\s*([^\r\n""]*)");
        if (!match.Success) return [];
        return match.Groups[1].Value.Split(',')
            .Select(v => v.Trim().Trim('\'', '.', ' ', '…'))
            .Where(v => v.Length > 0 && v.All(char.IsLetter))
            .ToList();
    }

    /// <summary>
    /// The value of the same kind the server accepts - `on` answers to the
    /// names of that spirit ('medium' rather than 'none'), so a corrected
    /// choice keeps the state the person asked for; a value already listed
    /// is taken as it is.
    /// </summary>
    public static string? ClosestEffort(string level, IReadOnlyList<string> supported)
    {
        // "on" and "off" are tried in preference order. With "on" and a supported list of [low,
        // high], "medium" is absent so "high" wins. With "off" and [low, medium, high] nothing
        // matches and the result is null, which stops any retry.
        var spirit = level switch
        {
            "on" => new[] { "on", "medium", "high", "low", "minimal" },
            "off" => new[] { "off", "none", "minimal" },
            _ => null
        };
        if (spirit is not null)
            return spirit.FirstOrDefault(supported.Contains);
        // Any other level is only accepted if the server lists it verbatim.
        return supported.Contains(level) ? level : null;
    }

    public async Task<JsonNode?> ChatJsonAsync(
        LlmRequest request,
        CancellationToken cancellationToken = default)
    {
        string? closest = null;
        // Context and prompt are joined by a blank line. An empty context sends the prompt alone.
        string user = request.Context.Length == 0
            ? request.Prompt
            : request.Context + "\n\n" + request.Prompt;
        JsonNode system = request.System;
        // For the "openrouter" provider with an "anthropic/" model, the system prompt becomes a
        // single text part marked cache_control ephemeral so that the provider can cache it. Every
        // other case sends it as a plain string.
        if (_provider == "openrouter" &&
            request.Model.StartsWith("anthropic/", StringComparison.Ordinal))
        {
            system = new JsonArray(new JsonObject
            {
                ["type"] = "text",
                ["text"] = request.System,
                ["cache_control"] = new JsonObject { ["type"] = "ephemeral" }
            });
        }
        // strict is always true, so the schema passed in must be one the server accepts in strict
        // mode.
        var body = new JsonObject
        {
            ["model"] = request.Model,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject { ["role"] = "user", ["content"] = user }),
            ["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = request.SchemaName,
                    ["strict"] = true,
                    ["schema"] = request.Schema
                }
            }
        };
        // A per-request level overrides the client default. An empty result sends no reasoning
        // field at all.
        string level = (request.Reasoning ?? _reasoning).Trim();
        if (level.Length > 0)
        {
            // OpenRouter unifies every reasoning model behind one parameter;
            // the others each keep their own effort vocabulary, and a value a
            // server already rejected is replaced with the one it offered.
            if (_provider == "openrouter")
                body["reasoning"] = new JsonObject { ["effort"] = level };
            else
                body["reasoning_effort"] = _effortCorrections.TryGetValue(level, out var corrected)
                    ? corrected
                    : EffortFor(_provider, level);
        }
        // A streaming answer is the only one that shows its reasoning as it
        // is thought, but not every server streams - a provider that answers
        // without `text/event-stream` falls back to the whole-JSON path below.
        if (request.OnReasoning is not null)
        {
            // include_usage asks the server for a final usage fragment, which ReadStreamAsync
            // turns into LastUsage.
            body["stream"] = true;
            body["stream_options"] = new JsonObject { ["include_usage"] = true };
        }

         // From here on, every path either disposes the response, rethrows after disposing it, or
         // hands it to the using block below.
         HttpResponseMessage response = await SendChatAsync(body, cancellationToken);
        // A server that rejects the effort value names the ones it accepts;
        // the request is resent once with the closest of those.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            // A retry happens only when all of these hold. The request carried reasoning_effort,
            // which the "openrouter" shape never does. The error lists values, and one of them
            // matches the level. The match also differs from what was sent, so the same rejected
            // value is never resent.
            if (response.StatusCode == HttpStatusCode.BadRequest
                && level.Length > 0
                && body["reasoning_effort"] is { } sent
                && SupportedEfforts(error) is { Count: > 0 } supported
                && (closest = ClosestEffort(level, supported)) is not null
                && closest != sent.GetValue<string>())
            {
                response.Dispose();
                body["reasoning_effort"] = closest;
                // Remembering the correction means the next call with this level sends the
                // accepted value at once. This is stored even if the retried request then fails.
                _effortCorrections[level] = closest;
                response = await SendChatAsync(body, cancellationToken);
                // A second failure is not retried again. Its body replaces the first error text.
                if (!response.IsSuccessStatusCode)
                    error = await response.Content.ReadAsStringAsync(cancellationToken);
            }
            if (!response.IsSuccessStatusCode)
            {
                // The status is captured before Dispose because the response is not used after
                // being released.
                HttpStatusCode status = response.StatusCode;
                response.Dispose();
                throw new HttpRequestException(
                    $"The server returned {(int)status}: {error}", null, status);
            }
        }
        using (response)
        {
            // The streaming path is taken only if a reasoning callback was given and the server
            // actually replied with text/event-stream. Any other content type falls through to
            // whole-document parsing.
            if (request.OnReasoning is { } onReasoning &&
                response.Content.Headers.ContentType?.MediaType == "text/event-stream")
            {
                return JsonNode.Parse(ExtractJson(await ReadStreamAsync(
                    response, onReasoning, request.OnProgress, cancellationToken)))
                    ?? throw new JsonException("The model answered with empty JSON.");
            }
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // Measure what the request actually cost: `usage` is the only source
            // that knows about prompt-cache hits.
            var usage = json?["usage"];
            // A reply without usage leaves LastUsage holding the value from an earlier call.
            if (usage is not null)
            {
                // Cached and cache-write counts sit under prompt_tokens_details. Number turns any
                // missing count into 0.
                var prompt = usage["prompt_tokens_details"];
                LastUsage = new LlmUsage(
                    Number(usage["prompt_tokens"]),
                    Number(prompt?["cached_tokens"]),
                    Number(prompt?["cache_write_tokens"]),
                    Number(usage["completion_tokens"]));
            }
            // Only the first choice is read.
            string answer = MessageText(json?["choices"]?[0]?["message"]?["content"]);
            return JsonNode.Parse(ExtractJson(answer))
                ?? throw new JsonException("The model answered with empty JSON.");
        }
    }

    private static string? Text(JsonNode? node) =>
        node?.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : null;

    /// <summary>
    /// Chat APIs send `content` either as a string or as a list of typed parts;
    /// either way the content is the text parts' concatenation, in order.
    /// </summary>
    private static string MessageText(JsonNode? content) => content switch
    {
        JsonArray parts => string.Concat(parts
            .Where(c => c?["type"]?.GetValue<string>() == "text")
            .Select(c => c?["text"]?.GetValue<string>())),
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        _ => throw new JsonException("The response has no message content.")
    };

    /// <summary>
    /// Anything that is not a JSON number, including null, counts as 0 tokens.
    /// </summary>
    private static long Number(JsonNode? node) =>
        node?.GetValueKind() == JsonValueKind.Number ? node.GetValue<long>() : 0;

    /// <summary>
    /// Reasoning models answer in prose whose `&lt;think&gt;` block may contain
    /// braces of its own, so the JSON object starts after the last `&lt;/think&gt;`
    /// only; a block the token cap cut off is therefore ignored outright.
    /// </summary>
    public static string ExtractJson(string answer)
    {
        // The 8 skipped characters are the length of "</think>". For "<think>{x}</think> ok
        // {\"a\":1}" the tail is " ok {\"a\":1}", and the first "{" and last "}" give "{\"a\":1}".
        // An unclosed "<think>" block leaves the whole answer to be searched.
        int close = answer.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
        string tail = close >= 0 ? answer[(close + 8)..] : answer;
        int start = tail.IndexOf('{');
        int end = tail.LastIndexOf('}');
        // Also throws when the only brace after the think block is a lone "}" before any "{".
        if (start < 0 || end < start)
            throw new JsonException("The model answer contains no JSON object.");
        return tail[start..(end + 1)];
    }

    /// <summary>The provider's own levels, for a server that reports none; marked as not reported.</summary>
    private LlmReasoningOptions ProviderLevels => new(LlmProviders.Get(_provider).Reasoning, null, false);

    /// <summary>
    /// Asks Ollama whether a model needs its own think state spelled out.
    /// Its thinking models default to `think: true` and overthink JSON a
    /// whole request long; the other layouts are controlled by their own
    /// field and values.
    /// </summary>
    public async Task<LlmReasoningOptions> ReasoningOptionsAsync(
        string model, CancellationToken cancellationToken = default)
    {
        // The first probe asks the "/api/show" route for the model's capabilities. An answer that
        // names none of them, and transport failures, fall through to the second probe.
        try
        {
            var body = new JsonObject { ["model"] = model };
            using var content = new StringContent(
                body.ToJsonString(), Encoding.UTF8, "application/json");
            using var message = new HttpRequestMessage(HttpMethod.Post, Root + "/api/show")
            {
                Content = content
            };
            using var shown = await _http.SendAsync(message, cancellationToken);
            // A server that answers this route with an error status ends probing here and reports
            // the provider's own levels as not reported.
            if (!shown.IsSuccessStatusCode) return ProviderLevels;
            var response = JsonNode.Parse(
                await shown.Content.ReadAsStringAsync(cancellationToken));
            // The capability checks are tried in order and the first match decides the off/on pair.
            if (Strings(response?["capabilities"]).Contains("thinking"))
                return new LlmReasoningOptions(["none", "medium"], null, true);
            if (Strings(response?["capabilities"]).Contains("enable_thinking"))
                return new LlmReasoningOptions(["false", "true"], null, true);
            if (Strings(response?["capabilities"]).Contains("reasoning_budget"))
                return new LlmReasoningOptions(["0", "8192"], null, true);
        }
        catch (HttpRequestException)
        {
            // Some OpenAI-compatible servers do not expose Ollama routes.
        }
        // The second probe looks the model up in "/api/v0/models" and then reads its allowed
        // reasoning options from "/api/v1/models".
        try
        {
            using var models = await _http.GetAsync(
                Root + "/api/v0/models", cancellationToken);
            if (!models.IsSuccessStatusCode) return ProviderLevels;
            var response = JsonNode.Parse(
                await models.Content.ReadAsStringAsync(cancellationToken));
            var entry = response?["data"]?.AsArray().FirstOrDefault(
                m => m?["id"]?.GetValue<string>() == model);
            if (entry?["type"]?.GetValue<string>() == "embeddings")
                return new LlmReasoningOptions(["none", "medium"], null, true);
            using var state = await _http.GetAsync(
                Root + "/api/v1/models", cancellationToken);
            if (!state.IsSuccessStatusCode) return ProviderLevels;
            response = JsonNode.Parse(
                await state.Content.ReadAsStringAsync(cancellationToken));
            // A model matches by its key or by the id of any loaded instance of it.
            var listed = response?["models"]?.AsArray().FirstOrDefault(
                m => m?["key"]?.GetValue<string>() == model
                    || m?["loaded_instances"]?.AsArray().Any(
                        i => i?["id"]?.GetValue<string>() == model) == true);
            var values = Strings(listed?["capabilities"]?["reasoning"]?["allowed_options"]);
            // An empty allowed_options list falls through to the provider's own levels, marked as
            // not reported by the server.
            if (values.Any())
                return new LlmReasoningOptions(values, null, true);
        }
        catch (HttpRequestException)
        {
            // Some OpenAI-compatible servers do not expose LM Studio routes either.
        }
        return ProviderLevels;
    }

    /// <summary>Every model id the endpoint advertises; embedding models never generate an answer.</summary>
    public async Task<List<string>> ListModelsAsync(CancellationToken cancellationToken = default)
    {
        // Ids containing "embed" in any case are dropped. Entries without a string id are skipped
        // before the cast, so the cast never meets null.
        var response = await GetJsonAsync(_baseUrl + "/models", cancellationToken);
        return response?["data"]?.AsArray()
            .Select(model => model?["id"]?.GetValue<string>())
            .Where(id => id is not null && !id.Contains("embed", StringComparison.OrdinalIgnoreCase))
            .Cast<string>()
            .ToList() ?? [];
    }

    /// <summary>
    /// Reads a server-sent-events body: every `data:` line carries one fragment,
    /// and its reasoning is handed to <paramref name="onReasoning"/> the moment
    /// it arrives. Reasoning arrives either as its own field or inline in the
    /// content between `&lt;think&gt;` tags, whichever the model emits.
    /// </summary>
    private async Task<string> ReadStreamAsync(
        HttpResponseMessage response, Action<string> onReasoning,
        Action<long?, int>? onProgress, CancellationToken cancellationToken)
    {
        // prompt stays null until a usage fragment arrives, so progress reports before that carry
        // no input token count.
        long? prompt = null;
        // Counts characters, not tokens, of both reasoning and content as they stream in. It is
        // passed to onProgress after each fragment.
        int reasoned = 0;
        var answer = new StringBuilder();
        bool inThink = false;
        using var stream = new StreamReader(
            await response.Content.ReadAsStreamAsync(cancellationToken));
        string? line;
        while ((line = await stream.ReadLineAsync(cancellationToken)) is not null)
        {
            // Event-name lines, comments and the blank separators between events are skipped. Only
            // data lines carry fragments.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = line[5..].Trim();
            if (payload == "[DONE]") break;
            JsonNode? fragment;
            // A data line that is not valid JSON is ignored rather than ending the stream.
            try { fragment = JsonNode.Parse(payload); }
            catch (JsonException) { continue; }
            var error = fragment?["error"];
            if (error is not null)
            {
                // A fragment carrying an error aborts the read. Its numeric code becomes the
                // status, and 500 is used when no numeric code is given.
                int code = error["code"]?.GetValueKind() == JsonValueKind.Number
                    ? error["code"]!.GetValue<int>() : 500;
                throw new HttpRequestException(
                    "The server reported an error: " + error.ToJsonString(),
                    null, (HttpStatusCode)code);
            }
            // Usage arrives in a fragment of its own; the latest one reported wins.
            var usage = fragment?["usage"];
            if (usage is not null)
            {
                var details = usage["prompt_tokens_details"];
                LastUsage = new LlmUsage(
                    Number(usage["prompt_tokens"]), Number(details?["cached_tokens"]),
                    Number(details?["cache_write_tokens"]),
                    Number(usage["completion_tokens"]));
                prompt = LastUsage.InputTokens;
                onProgress?.Invoke(prompt, reasoned);
            }
            var choices = fragment?["choices"];
            // Fragments without choices, such as the usage-only one, have no delta and stop here.
            var delta = choices is JsonArray c && c.Count > 0 ? c[0]?["delta"] : null;
            if (delta is null) continue;
            // reasoning_content is preferred and the reasoning field is only read when it is
            // absent. An empty string is not reported.
            string? newReasoning =
                Text(delta["reasoning_content"]) ?? Text(delta["reasoning"]);
            if (newReasoning is not null && newReasoning.Length > 0)
            {
                onReasoning(newReasoning);
                reasoned += newReasoning.Length;
                onProgress?.Invoke(prompt, reasoned);
            }
            string? text = Text(delta["content"]);
            if (text is not null && text.Length > 0)
            {
                reasoned += text.Length;
                onProgress?.Invoke(prompt, reasoned);
            }
            if (text is { Length: > 0 })
            {
                // The raw text, think tags included, goes into the answer. ExtractJson later drops
                // everything up to the last closing tag.
                answer.Append(text);
                string rest = text;
                // inThink persists across fragments. For "a<think>b</think>c" arriving outside a
                // block, "a" is skipped, the state flips, "b" goes to onReasoning, the state flips
                // back, and "c" is left with no tag, ending the loop.
                while (rest.Length > 0)
                {
                    string tag = inThink ? "</think>" : "<think>";
                    int cut = rest.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
                    string before = cut < 0 ? rest : rest[..cut];
                    if (inThink && before.Length > 0) onReasoning(before);
                    if (cut < 0) break;
                    inThink = !inThink;
                    rest = rest[(cut + tag.Length)..];
                }
            }
        }
        // Reaching the end of the body without "[DONE]" still returns what was collected.
        return answer.ToString();
    }
}
