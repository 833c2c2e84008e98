using System.Text.Json;

namespace Terrain.Core.Ai;

/// <summary>
/// One of the choices the model is offered.
/// </summary>
public sealed record LlmOption(string Id, string Description, AiCommand? Command = null);
