using System.Security.Cryptography;
using System.Text;

namespace Terrain.Licensing;

/// <summary>
/// A stable identifier for this installation, kept beside the license files.
/// The same every run on the same machine, and different everywhere else.
/// </summary>
public static class DeviceId
{
    public const string FileName = "device.id";

    /// <summary>
    /// Reads the stored identifier while it still belongs to this machine, or
    /// makes and stores a new one.
    /// </summary>
    public static string Get(string folder, IMachineInfo machine)
    {
        string path = Path.Combine(folder, FileName);

        // What the machine itself says. Hashed so the file does not hold the
        // value the operating system holds.
        string? raw = machine.MachineId;
        string fingerprint = raw is null ? "" : Hash($"terrain-fcu|machine|v1\n{raw}");

        try
        {
            // Accepted only while the machine still says what it said when the
            // identifier was made, or when the machine says nothing at all.
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                if (lines is { Length: >= 1 })
                {
                    string stored = lines[0];
                    string[] rest = lines[1..];
                    if (IsId(stored) && (raw is null || (rest.Length > 0 && rest[0] == fingerprint)))
                        return stored;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Derived from the machine and the user when the machine can be read,
        // and random otherwise.
        string id = raw is null
            ? Convert.ToHexStringLower(
                SHA256.HashData(RandomNumberGenerator.GetBytes(32)))
            : Hash($"terrain-fcu|device|v1\n{raw}\n{machine.UserName}");

        LicenseFiles.TryWrite(path, Encoding.UTF8.GetBytes($"{id}\n{fingerprint}\n"));

        return id;
    }

    private static bool IsId(string text) => text.Length == 64 && text.All(char.IsAsciiHexDigitLower);
    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
