/*
 * Wraps the Anthropic SDK behind ILlmClient, with one AnthropicClient built in the constructor and
 * used by every call. Each public call runs through Translate, so SDK failures reach the caller as
 * HttpRequestException. ChatJsonAsync builds a Messages request with cache-marked system and
 * context blocks, a JSON-schema output format and an effort or thinking setting. It then either
 * makes one call or, when a reasoning callback is given, streams. Both paths record LastUsage
 * before checking the stop reason, then join the answer text and parse it as JSON. LastUsage
 * belongs to the instance and holds whichever chat call on it finished last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Anthropic;
using Anthropic.Core;
using Anthropic.Exceptions;
using Anthropic.Models.Messages;
using Anthropic.Models.Models;

namespace Terrain.Core.Ai;

/// <summary>The Anthropic Messages endpoint, spoken through the official SDK, so the protocol's
/// details (headers, SSE framing, structured output) belong to the library.</summary>
public sealed class ClaudeClient : ILlmClient
{
    private readonly AnthropicClient _client;
    /// <summary>
    /// Default reasoning setting, trimmed once here; a request's own Reasoning replaces it whenever
    /// that is not null.
    /// </summary>
    private readonly string _reasoning;

    /// <summary>The thinking budget used when a model only takes thinking as an on/off switch.</summary>
    public const int ThinkingBudget = 4096;

    public ClaudeClient(string baseUrl, string apiKey, HttpMessageHandler? handler = null, TimeSpan? timeout = null, string reasoning = "")
    {
        _reasoning = reasoning.Trim();
        // A blank key is passed as null and any other key is trimmed; without a timeout argument,
        // LlmErrors.RequestTimeout applies.
        _client = new AnthropicClient
        {
            BaseUrl = NormalizeUrl(baseUrl),
            ApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim(),
            Timeout = timeout ?? LlmErrors.RequestTimeout,
        };
        if (handler != null)
        {
            // WithOptions returns a new client, hence the reassignment and cast. The supplied
            // HttpClient is given an infinite timeout so it imposes no limit of its own.
            _client = (AnthropicClient)_client.WithOptions(options =>
            {
                options.HttpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                return options;
            });
        }
    }

    /// <remarks>
    /// Accepts the host with or without a "/v1" suffix and with or without a scheme: the SDK wants
    /// the base the endpoints hang off, and a stray "/v1" would otherwise double into
    /// "/v1/v1/messages". A missing scheme becomes "https"; a scheme already present stays.
    /// </remarks>
    public static string NormalizeUrl(string url)
    {
        var normalized = url.Trim().TrimEnd('/');
        if (!normalized.Contains("://", StringComparison.Ordinal)) normalized = "https://" + normalized;
        if (normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) normalized = normalized[..^3];
        return normalized;
    }

    /// <summary>Turns the SDK's API and transport failures into <see cref="HttpRequestException"/>,
    /// keeping the status code where there is one.</summary>
    private static async Task<T> Translate<T>(Func<Task<T>> call)
    {
        // Only these three SDK exception types are translated; any other exception propagates
        // unchanged.
        try
        {
            return await call();
        }
        catch (Anthropic4xxException ex)
        {
            throw new HttpRequestException(ex.Message, ex, ex.StatusCode);
        }
        catch (Anthropic5xxException ex)
        {
            throw new HttpRequestException(ex.Message, ex, ex.StatusCode);
        }
        catch (AnthropicIOException ex)
        {
            // Transport failures carry no status code, and the inner exception's message is
            // preferred when there is one.
            throw new HttpRequestException(ex.InnerException?.Message ?? ex.Message, ex);
        }
    }

    /// <summary>The model ids the endpoint accepts, all pages of its catalogue.</summary>
    public Task<List<string>> ListModelsAsync(CancellationToken cancellationToken = default) => Translate(async () =>
    {
        var result = new List<string>();
        var page = await _client.Models.List(cancellationToken: cancellationToken);
        while (true)
        {
            // Each page's items are added before HasNext is checked, so the last page is always
            // included; an empty catalogue yields an empty list.
            result.AddRange(page.Items.Select(model => model.ID));
            if (!page.HasNext()) return result;
            page = await page.Next(cancellationToken);
        }
    });

    /// <summary>Token usage of the last call: prompt-side tokens including those served from and
    /// written into the cache, the cached parts on their own, and the output.</summary>
    public LlmUsage? LastUsage { get; private set; }

    /// <summary>What the endpoint's model catalogue says the model accepts as its reasoning depth:
    /// the effort levels it reports as supported, an off/on switch for models that expose thinking
    /// as a toggle, nothing for those that take neither, and the provider's defaults when the
    /// catalogue entry carries no capabilities.</summary>
    public Task<LlmReasoningOptions> ReasoningOptionsAsync(string model, CancellationToken cancellationToken = default) => Translate(async () =>
    {
        var info = await _client.Models.Retrieve(model, cancellationToken: cancellationToken);
        var capabilities = info.Capabilities;
        // Without capabilities, the provider's default level list is used, with no default level
        // and the flag false.
        if (capabilities == null) return new LlmReasoningOptions(LlmProviders.Get("anthropic").Reasoning, null, false);
        var effort = capabilities.Effort;
        // Levels are added in ascending order and only those reported as supported. If effort is
        // supported but no level is flagged, the list is empty yet the flag is still true.
        if (effort != null && effort.Supported)
        {
            var levels = new List<string>();
            if (effort.Low?.Supported ?? false) levels.Add("low");
            if (effort.Medium?.Supported ?? false) levels.Add("medium");
            if (effort.High?.Supported ?? false) levels.Add("high");
            if (effort.Xhigh?.Supported ?? false) levels.Add("xhigh");
            if (effort.Max?.Supported ?? false) levels.Add("max");
            return new LlmReasoningOptions(levels, null, true);
        }
        // Thinking as a toggle is offered as "off"/"on" with "off" as the default.
        var thinking = capabilities.Thinking;
        return thinking != null && thinking.Supported
            ? new LlmReasoningOptions(["off", "on"], "off", true)
            : LlmReasoningOptions.None;
    });

    /// <summary>The model's answer as parsed JSON. The schema is enforced through the endpoint's
    /// structured output; thinking blocks are not part of the answer text.</summary>
    public Task<JsonNode> ChatJsonAsync(LlmRequest request, CancellationToken cancellationToken = default) =>
        Translate(() => ChatAsync(request, cancellationToken));

    /// <summary>A refusal or an answer cut off at the token limit is an error for the caller.</summary>
    private static void CheckStop(StopReason? reason)
    {
        // Any other stop reason, including none, passes. A cut-off answer is reported as
        // JsonException, like other unparsable answers.
        if (reason == StopReason.Refusal) throw new InvalidOperationException("The model declined to answer.");
        if (reason == StopReason.MaxTokens) throw new JsonException("The answer was cut off at the token limit.");
    }

    private async Task<JsonNode> ChatAsync(LlmRequest request, CancellationToken cancellationToken)
    {
        // The context comes before the prompt and is cache-marked like the system block, so the
        // cached prefix is system plus context. An empty context adds no block.
        var content = new List<ContentBlockParam>();
        if (request.Context.Length > 0)
            content.Add(new TextBlockParam { Text = request.Context, CacheControl = new CacheControlEphemeral() });
        content.Add(new TextBlockParam { Text = request.Prompt });
        // A null request Reasoning falls back to the instance default, and the result is trimmed
        // again.
        var reasoning = (request.Reasoning ?? _reasoning).Trim();

        // The 16000-token cap covers the whole response; reaching it makes CheckStop throw. The
        // schema is serialized and deserialized into the dictionary shape the SDK's format takes.
        var parameters = new MessageCreateParams
        {
            Model = request.Model,
            MaxTokens = 16000,
            System = new List<TextBlockParam>
            {
                new TextBlockParam { Text = request.System, CacheControl = new CacheControlEphemeral() },
            },
            Messages = [new UserMessageParam { Content = content }],
            OutputConfig = new OutputConfig
            {
                Format = new JsonOutputFormat
                {
                    Schema = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(request.Schema.ToJsonString())!,
                },
                Effort = EffortOf(reasoning) is Effort effort ? effort : null,
            },
        };
        // Worked cases: "high" on a model without the checked prefix gets Effort.High plus
        // adaptive thinking with summarized display. "high" on a prefixed model gets the effort
        // only. "on" gets budgeted thinking of 4096 tokens and no effort. "off" or any other value
        // gets neither.
        if (EffortOf(reasoning).HasValue && HasAdaptiveThinking(request.Model))
            parameters = parameters with { Thinking = new ThinkingConfigAdaptive { Display = Display.Summarized } };
        else if (reasoning == "on")
            parameters = parameters with { Thinking = new ThinkingConfigEnabled { BudgetTokens = ThinkingBudget } };

        string text;
        var onReasoning = request.OnReasoning;
        // Streaming is chosen only by OnReasoning; an OnProgress callback alone still takes the
        // single-call path.
        if (onReasoning != null)
        {
            text = await StreamAsync(parameters, onReasoning, request.OnProgress, cancellationToken);
        }
        else
        {
            var message = await _client.Messages.Create(parameters, cancellationToken);
            var cacheRead = message.Usage.CacheReadInputTokens ?? 0L;
            var cacheWrite = message.Usage.CacheCreationInputTokens ?? 0L;
            // The prompt-side total adds uncached, cache-read and cache-written tokens. For
            // example, 100 + 900 + 0 gives 1000, with 900 also reported as read.
            LastUsage = new LlmUsage(message.Usage.InputTokens + cacheRead + cacheWrite, cacheRead, cacheWrite, message.Usage.OutputTokens);
            // Usage is stored before CheckStop so that a refused or truncated call still reports
            // its tokens.
            CheckStop(message.StopReason == null ? null : (StopReason)message.StopReason);
            // Only text blocks are joined, so thinking blocks never reach the JSON.
            text = string.Concat(message.Content.Select(block => block.Value).OfType<TextBlock>().Select(block => block.Text));
        }

        // A reply that parses to the JSON literal null yields null from Parse and is turned into
        // an error here.
        return JsonNode.Parse(OpenAiCompatibleClient.ExtractJson(text))
            ?? throw new JsonException("The model answered with empty JSON.");
    }

    /// <summary>Streams the Messages SSE: thinking deltas go to <paramref name="onReasoning"/> as they
    /// arrive, text deltas are joined into the answer. <paramref name="onProgress"/> gets the prompt-side
    /// tokens (cache-served and cache-written included) and the running character count of thinking
    /// and text.</summary>
    private async Task<string> StreamAsync(MessageCreateParams parameters, Action<string> onReasoning, Action<long?, int>? onProgress, CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        var input = 0L;
        var cacheRead = 0L;
        var cacheWrite = 0L;
        var output = 0L;
        var written = 0;
        StopReason? stop = null;
        // The usage counters and stop reason are filled from different event kinds and combined
        // only after the stream ends.
        await foreach (var streamEvent in _client.Messages.CreateStreaming(parameters, cancellationToken))
        {
            if (streamEvent.TryPickStart(out var start))
            {
                // The start event carries the prompt-side usage, so progress is first reported
                // here with zero characters written.
                input = start.Message.Usage.InputTokens;
                cacheRead = start.Message.Usage.CacheReadInputTokens ?? 0L;
                cacheWrite = start.Message.Usage.CacheCreationInputTokens ?? 0L;
                onProgress?.Invoke(input + cacheRead + cacheWrite, written);
            }
            else if (streamEvent.TryPickContentBlockDelta(out var delta))
            {
                if (delta.Delta.TryPickThinking(out var thinking))
                {
                    onReasoning(thinking.Thinking);
                    // The written count is in characters, not tokens, and it sums thinking and
                    // answer text.
                    written += thinking.Thinking.Length;
                }
                else if (delta.Delta.TryPickText(out var piece))
                {
                    text.Append(piece.Text);
                    written += piece.Text.Length;
                }
                // Progress fires on every content delta, including kinds that are neither thinking
                // nor text, in which case the count stays unchanged.
                onProgress?.Invoke(input + cacheRead + cacheWrite, written);
            }
            else if (streamEvent.TryPickDelta(out var end))
            {
                // The message delta carries the stop reason and output tokens; if several arrive,
                // the last one wins.
                stop = end.Delta.StopReason == null ? null : (StopReason)end.Delta.StopReason;
                output = end.Usage.OutputTokens;
            }
        }
        // As in the single-call path, usage is recorded before CheckStop throws.
        LastUsage = new LlmUsage(input + cacheRead + cacheWrite, cacheRead, cacheWrite, output);
        CheckStop(stop);
        return text.ToString();
    }

    /// <remarks>claude-opus-4-5 entries take only the budgeted toggle; the others get adaptive thinking.</remarks>
    private static bool HasAdaptiveThinking(string model) => !model.StartsWith("claude-opus-4-5", StringComparison.Ordinal);

    /// <remarks>The endpoint's five levels, passed through verbatim.</remarks>
    private static Effort? EffortOf(string reasoning) => reasoning switch
    {
        "low" => Effort.Low,
        "medium" => Effort.Medium,
        "high" => Effort.High,
        "xhigh" => Effort.Xhigh,
        "max" => Effort.Max,
        _ => null,
    };
}
