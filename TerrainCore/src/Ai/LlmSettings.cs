/*
 * One language-model player's connection: the provider id, its address and key, the model and the
 * reasoning levels for strategy and movement. Parallel is the stored choice; null follows the
 * provider's default.
 */
namespace Terrain.Core.Ai;

public sealed record LlmSettings(
    string Provider,
    string Url,
    string ApiKey,
    string Model,
    string Reasoning = "",
    string? MoveReasoning = null,
    bool? Parallel = null)
{
    /// <summary>Whether this model may be asked while other players plan at the same time.</summary>
    public bool RunsInParallel => Parallel ?? LlmProviders.ParallelByDefault(Provider, Url);
}
