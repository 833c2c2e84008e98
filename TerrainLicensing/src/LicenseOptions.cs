namespace Terrain.Licensing;

/// <summary>Licence configuration. Platforms, reflects on <c>DistributionInfo.Channel</c> by default, so products only need to specify their app version and data folder.</summary>
public sealed class LicenseOptions
{
    /// <summary>Folder where the licence data lives. The product decides where (eg. next to its userdata).</summary>
    public required string DataFolder { get; init; }

    /// <summary>Windows, Mac, Linux or Steam.</summary>
    public DistributionChannel Channel { get; init; } = DistributionInfo.Channel;

    /// <summary>The product's SemVer version.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Licence API base address.</summary>
    public string ApiBase { get; init; } = "https://api.example/license/api";

    /// <summary>The 5-second timeout for launch checks.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Current clock.</summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>The public key in X.509 SubjectPublicKeyInfo DER format.</summary>
    public string PublicKey { get; init; } = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiSD6k0R9ihkpLJcAXw4+4GLy7C8mqkt7sfYk5thMy7ZSiKiLhb8/7xLbQAviUYNaEZD/tLi07GT7JPLCOxmeyw==";

    /// <summary>Editions this build accepts. A standard build accepts "standard" tokens.</summary>
    public IReadOnlyCollection<string> Editions { get; init; } = [ "standard" ];

    /// <summary>How machines are identified.</summary>
    public IMachineInfo Machine { get; init; } = new SystemMachineInfo();

    /// <summary>Log.</summary>
    public Action<string> Log { get; init; }

    /// <summary>Is the app already steam-owner-verifiable?</summary>
    public ISteamOwnership Steam { get; init; } = new SteamOwnershipNotIntegrated();
}
