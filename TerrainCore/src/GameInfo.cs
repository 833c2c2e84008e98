/*
 * Holds the release labels that both front ends show, computing the version strings once when the
 * type initializes.
 */
using System.Reflection;

namespace Terrain.Core;

/// <summary>
/// Release metadata shared by the GUI front end and CLI.
/// </summary>
public static class GameInfo
{
    public const string Title = "Terrain - Frontline Ukraine";
    public const string Publisher = "Studio SOLVENO";

    /// <summary>The assembly's full informational version, or "0.0.0" when it carries none.</summary>
    public static string BuildVersion { get; } =
        typeof(GameInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0.0.0";

    /// <summary>
    /// Keeps only the text before the first '+'; with no '+', Split returns the whole string, so
    /// the "0.0.0" fallback passes through unchanged.
    /// </summary>
    public static string Version { get; } = BuildVersion.Split('+')[0];
}
