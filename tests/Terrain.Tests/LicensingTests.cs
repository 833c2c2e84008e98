/*
 * The licence check through the real LicenseService, against a licence server the test runs on
 * 127.0.0.1 and a key pair the test makes; the clock is the options' own.
 */
using System.Security.Cryptography;
using Terrain.Licensing;
using Xunit;

namespace Terrain.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temp folder, key pair,
/// server and clock. Dispose tears these down again.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The key has four hyphen-separated groups of five. The three-group key at 123 is rejected as
    /// BadFormat, and the lowercase form at 130 still activates and later matches this uppercase
    /// key.
    /// </summary>
    const string Key = "ABCDE-FGHJK-MNPQR-STUVW";

    readonly string _folder = Directory.CreateTempSubdirectory("terrain-licence-").FullName;
    /// <summary>
    /// This key signs the licence files the server hands out, and its public half goes into the
    /// options. A file signed by any other key then fails verification, as the test at 148 shows.
    /// </summary>
    readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly LicensingServer _server = new();
    readonly LicenseService _service;
    /// <summary>
    /// The service reads time only through the Clock lambda, so a test moves time forward by adding
    /// to this field.
    /// </summary>
    DateTimeOffset _now = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public LicensingTests()
    {
        // By default the server hands out a file signed with the matching key, so an accepted
        // activation stores a valid proof.
        _server.File = LicensingServer.Sign(_signer, Key);
        _service = new LicenseService(new LicenseOptions
        {
            DataFolder = _folder,
            AppVersion = "1.0.0",
            ApiBase = _server.ApiBase,
            PublicKey = Convert.ToBase64String(_signer.ExportSubjectPublicKeyInfo()),
            Clock = () => _now,
        }, LicenseService.CreateHttpClient("1.0.0"));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    string Proof(string name) => Path.Combine(_folder, name);

    [Fact]
    public async Task NoKeyOrMalformedKeyStopsBeforeAskingTheServer()
    {
        Assert.Equal(LicenseProblem.NoLicense, (await _service.CheckAsync()).Problem);
        Assert.Equal(LicenseProblem.BadFormat, (await _service.ActivateAsync("ABCDE-FGHJK-MNPQR")).Problem);
        // Calls counts every request the server received, so zero shows that both checks stopped
        // inside the service.
        Assert.Equal(0, _server.Calls);
    }

    [Fact]
    public async Task AcceptedKeyStartsOnlineThenOfflineUntilTheCheckIsTooOld()
    {
        Assert.Equal(LicenseMode.Online, (await _service.ActivateAsync(Key.ToLowerInvariant())).Mode);
        LicenseResult online = await _service.CheckAsync();
        Assert.Equal((true, LicenseMode.Online), (online.CanStart, online.Mode));
        Assert.True(_service.HasValidLicenseFile(Key));

        // A 503 counts as no answer, so the service falls back to its stored check. After 3 days
        // it runs offline and is not yet overdue, after 8 days it is overdue, and after 11 days it
        // demands an online check.
        _server.Status = 503;
        _now += TimeSpan.FromDays(3);
        LicenseResult recent = await _service.CheckAsync();
        Assert.Equal((LicenseMode.Offline, false), (recent.Mode, recent.OnlineCheckOverdue));
        _now += TimeSpan.FromDays(5);
        Assert.True((await _service.CheckAsync()).OnlineCheckOverdue);
        _now += TimeSpan.FromDays(3);
        Assert.Equal(LicenseProblem.OnlineCheckRequired, (await _service.CheckAsync()).Problem);
    }

    [Fact]
    public async Task LicenseFileCountsOnlyWithAValidSignature()
    {
        _server.File = LicensingServer.Sign(ECDsa.Create(ECCurve.NamedCurves.nistP256), Key);
        // Activation still reports Online, but a file whose signature fails is not written as
        // license.lic.
        Assert.Equal(LicenseMode.Online, (await _service.ActivateAsync(Key)).Mode);
        Assert.False(File.Exists(Proof("license.lic")));

        byte[] signed = LicensingServer.Sign(_signer, Key);
        File.WriteAllBytes(Proof("license.lic"), signed);
        Assert.True(_service.HasValidLicenseFile(Key));
        // The expiration is part of the signed bytes, so changing it after signing breaks the
        // signature.
        File.WriteAllText(Proof("license.lic"), System.Text.Encoding.UTF8.GetString(signed).Replace("2099", "2098"));
        Assert.False(_service.HasValidLicenseFile(Key));
    }

    [Theory]
    [InlineData("unknown", LicenseProblem.Unknown)]
    [InlineData("revoked", LicenseProblem.Revoked)]
    [InlineData("expired", LicenseProblem.Expired)]
    [InlineData("device_limit", LicenseProblem.DeviceLimit)]
    public async Task RejectedKeyStopsWithItsReasonAndDeletesTheProof(string reason, LicenseProblem problem)
    {
        await _service.ActivateAsync(Key);
        Assert.True(File.Exists(Proof("license.lic")) && File.Exists(Proof("license_cache.json")));

        _server.Reason = reason;
        LicenseResult result = await _service.CheckAsync();
        // Each rejection reason maps to its own problem, is flagged as a rejection and blocks the
        // start. Both proof files are then deleted.
        Assert.Equal((false, problem, true), (result.CanStart, result.Problem, result.IsRejection));
        Assert.False(File.Exists(Proof("license.lic")) || File.Exists(Proof("license_cache.json")));
    }

    [Fact]
    public async Task ReleaseLinkIsTakenOnlyForTheServersOwnCustomerPage()
    {
        // Authority is the host and port of this test server. The three links fail in turn on the
        // path, on the http scheme and on a different host.
        string own = new Uri(_server.ApiBase).Authority;
        foreach (string foreign in new[] { $"https://{own}/other/", $"http://{own}/meine-lizenz/", "https://example.org/meine-lizenz/" })
        {
            _server.Link = foreign;
            Assert.Null(await _service.ReleaseLinkAsync(Key, "de"));
        }
        _server.Link = $"https://{own}/meine-lizenz/?lang=de";
        Assert.Equal(_server.Link, await _service.ReleaseLinkAsync(Key, "de"));
        // The customer page itself is built on the ApiBase's http scheme, while a release link was
        // accepted only as https.
        Assert.Equal($"http://{own}/meine-lizenz/?lang=de", _service.CustomerPage("de"));
    }
}
