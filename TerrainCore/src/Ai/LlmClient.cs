/*
 * Records describe one structured-output call and its token counts. The extension packs plain
 * prompt arguments into an LlmRequest and passes it to the client's request-based ChatJsonAsync,
 * so both entry points share one call path.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Terrain.Core.Ai;

public sealed record LlmRequest(
    string Model,
    string System,
    string Context,
    string Prompt,
    string SchemaName,
    JsonObject Schema,
    Action<string>? OnReasoning = null,
    string? Reasoning = null,
    Action<long?, int>? OnProgress = null
);

public sealed record LlmUsage(long InputTokens, long CachedTokens, long CacheWriteTokens, long OutputTokens);

public sealed record LlmReasoningOptions(IReadOnlyList<string> Options, string? Default, bool Reported)
{
    /// <summary>
    /// Shared instance with an empty option list and no default, but Reported set to true.
    /// </summary>
    public static readonly LlmReasoningOptions None = new([], null, true);
}

public static class LlmClientExtensions
{
    /// <summary>
    /// Context is sent as an empty string, and the reasoning and callback fields stay null.
    /// </summary>
    public static Task<JsonNode> ChatJsonAsync(this ILlmClient client, string model, string systemPrompt, string userPrompt, string schemaName, JsonObject schema, CancellationToken cancellationToken = default) =>
        client.ChatJsonAsync(new LlmRequest(model, systemPrompt, "", userPrompt, schemaName, schema), cancellationToken);
}
