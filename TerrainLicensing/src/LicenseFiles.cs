using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Terrain.Licensing;

/// <summary>
/// Files beside the application: the key kept once entered, the license file,
/// and the server's last answer, so one that cannot reach it for a while still works.
///
/// Nothing here is a secret. The key is printed on a card and typed by hand,
/// and the cache is a few lines of text anyone can read, change, or throw
/// away. The check at the end of the cache says only that the file was left
/// alone.
/// </summary>
internal sealed class LicenseFiles(string folder)
{
    public const string KeyFile = "license.key";
    public const string LicenseFile = "license.lic";
    public const string CacheFile = "license_cache.json";

    /// <summary>Marks that a run has worked offline.</summary>
    public const string OfflineFile = "license_offline";

    /// <summary>The biggest a license file is, for reading it back: a license is
    /// a few lines of text, and a file bigger than this is not one anyone should
    /// be parsing on every run.</summary>
    public const int MaxLicenseBytes = 64 * 1024;

    private string PathOf(string name) => Path.Combine(folder, name);

    /// <summary>The key entered before, or null.</summary>
    public string? ReadKey()
    {
        byte[]? bytes = TryRead(PathOf(KeyFile), 200);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes).Trim().TrimStart('\uFEFF');
    }

    public void WriteKey(string key) => TryWrite(PathOf(KeyFile), Encoding.UTF8.GetBytes(key + "\n"));

    /// <summary>The license file as downloaded, or null.</summary>
    public byte[]? ReadLicense() => TryRead(PathOf(LicenseFile), MaxLicenseBytes);

    public bool WriteLicense(byte[] content) => TryWrite(PathOf(LicenseFile), content);

    public bool WasOffline => File.Exists(PathOf(OfflineFile));
    public void MarkOffline() => TryWrite(PathOf(OfflineFile), "offline\n"u8.ToArray());
    public void ClearOffline() => TryDelete(PathOf(OfflineFile));
    public void DeleteProof()
    {
        TryDelete(PathOf(CacheFile));
        TryDelete(PathOf(LicenseFile));
    }

    /// <summary>The last check, or null. Anything suspect reads as none, so the
    /// next run checks again rather than trusting a file that cannot be right.</summary>
    public OnlineCheck? ReadCheck(string licenseKey, string deviceId, string product, string publicKey)
    {
        try
        {
            byte[]? bytes = TryRead(PathOf(CacheFile), 4096);
            if (bytes is null) return null;
            var stored = JsonSerializer.Deserialize<StoredCheck>(bytes);
            if (stored?.Check is not { } check || stored.Mac is not { } mac) return null;

            string expected = Seal(check, licenseKey, deviceId, product, publicKey);
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(mac))
                ? check
                : null;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public void WriteCheck(OnlineCheck check, string licenseKey, string deviceId, string product, string publicKey)
    {
        var stored = new StoredCheck(check, Seal(check, licenseKey, deviceId, product, publicKey));
        TryWrite(PathOf(CacheFile), JsonSerializer.SerializeToUtf8Bytes(stored));
    }

    /// <summary>
    /// What says the cache has not been edited. Not a secret: the point of it
    /// is that a file somebody changed by hand will not pass as one the
    /// program wrote.
    /// </summary>
    private static string Seal(OnlineCheck check, string licenseKey, string deviceId, string product, string publicKey)
    {
        byte[] key = HMACSHA256.HashData(
            "Terrain-FCU/license-cache/v1"u8.ToArray(),
            Encoding.UTF8.GetBytes(deviceId + "\n" + publicKey));

        const char sep = '\n';
        string basis = string.Join(sep,
            "v1", licenseKey, deviceId, product,
            check.VerifiedAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            check.ExpiresAt ?? "", check.Edition ?? "");

        return Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(basis)));
    }

    private sealed record StoredCheck(
        [property: JsonPropertyName("check")] OnlineCheck Check,
        [property: JsonPropertyName("mac")] string Mac);

    private static byte[]? TryRead(string path, int maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length <= maxBytes ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>Atomic replace, so a power cut leaves the old file and not half of the new one.</summary>
    public static bool TryWrite(string path, byte[] content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, content);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException) { }
    }
}
