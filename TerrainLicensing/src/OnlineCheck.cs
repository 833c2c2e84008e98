using System.Text.Json.Serialization;

namespace Terrain.Licensing;

/// <summary>
/// What the check last said, kept so a later run that cannot reach the server
/// allows roughly what the last one granted.
/// </summary>
public sealed record OnlineCheck(
    [property: JsonPropertyName("verified_at")] DateTimeOffset VerifiedAt,
    [property: JsonPropertyName("expires_at")] string? ExpiresAt,
    [property: JsonPropertyName("edition")] string? Edition);
