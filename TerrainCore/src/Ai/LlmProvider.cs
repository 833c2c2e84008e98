/*
 * Describes one selectable provider: its API kind, default endpoint and reasoning choices.
 */
namespace Terrain.Core.Ai;

public sealed record LlmProvider(
    string Id,
    string Name,
    LlmApiKind Api,
    string DefaultUrl,
    bool NeedsKey,
    IReadOnlyList<string> Reasoning
);
