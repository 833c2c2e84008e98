/*
 * The selectable providers in menu order, with their default addresses and reasoning levels, and
 * the factory that builds the matching client for a player's settings. An unknown id falls back to
 * the OpenAI-compatible "custom" entry, so a stored configuration from another version still opens.
 */
namespace Terrain.Core.Ai;

public static class LlmProviders
{
    public static readonly IReadOnlyList<LlmProvider> All =
    [
        new("lmstudio", "LM Studio", LlmApiKind.OpenAiCompatible, "http://localhost:1234/v1", false, ["off", "on"]),
        new("ollama", "Ollama", LlmApiKind.OpenAiCompatible, "http://localhost:11434/v1", false, ["off", "on"]),
        new("openai", "OpenAI", LlmApiKind.OpenAiCompatible, "https://api.openai.com/v1", true, ["low", "medium", "high"]),
        new("openrouter", "OpenRouter", LlmApiKind.OpenAiCompatible, "https://openrouter.ai/api/v1", true, ["low", "medium", "high"]),
        new("anthropic", "Anthropic", LlmApiKind.Anthropic, "https://api.anthropic.com", true, ["low", "medium", "high"]),
        new("custom", "Custom", LlmApiKind.OpenAiCompatible, "http://localhost:8080/v1", false, ["low", "medium", "high"]),
    ];

    public static LlmProvider Get(string id) => All.FirstOrDefault(p => p.Id == id) ?? All.First(p => p.Id == "custom");

    /// <summary>
    /// LM Studio and Ollama run one model at a time; a custom server does too when it runs on this
    /// machine. The cloud services take requests side by side.
    /// </summary>
    public static bool ParallelByDefault(string id, string url) => id switch
    {
        "lmstudio" or "ollama" => false,
        "custom" => Uri.TryCreate(url, UriKind.Absolute, out var uri) && !uri.IsLoopback,
        _ => true
    };

    public static ILlmClient CreateClient(LlmSettings settings, HttpMessageHandler? handler = null, TimeSpan? timeout = null) =>
        Get(settings.Provider).Api == LlmApiKind.Anthropic
            ? new ClaudeClient(settings.Url, settings.ApiKey, handler, timeout, settings.Reasoning)
            : new OpenAiCompatibleClient(settings.Url, settings.ApiKey, handler, timeout, settings.Provider, settings.Reasoning);
}
