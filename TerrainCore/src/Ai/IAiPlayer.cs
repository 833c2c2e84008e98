/*
 * Declares the contracts for computer opponents: an AI player yields one command at a time from
 * the engine, and a language-model client lists models, returns JSON answers, reports per-model
 * reasoning options and exposes the token usage of its last call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Terrain.Core.Ai;

namespace Terrain.Core.Ai;

public interface IAiPlayer
{
    Task<AiCommand> NextCommandAsync(GameEngine engine, CancellationToken cancellationToken);
}

public interface ILlmClient
{
    Task<List<string>> ListModelsAsync(CancellationToken cancellationToken = default);
    Task<System.Text.Json.Nodes.JsonNode> ChatJsonAsync(LlmRequest request, CancellationToken cancellationToken = default);
    Task<LlmReasoningOptions> ReasoningOptionsAsync(string model, CancellationToken cancellationToken = default);

    LlmUsage LastUsage { get; }
}

public enum LlmApiKind
{
    OpenAiCompatible,
    Anthropic
}

public enum LlmErrorKind
{
    Permanent,
    Transient,
    InvalidAnswer
}
