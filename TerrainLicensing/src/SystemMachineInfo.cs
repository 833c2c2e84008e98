namespace Terrain.Licensing;

/// <summary>The real machine, read from the operating system.</summary>
public sealed class SystemMachineInfo : IMachineInfo
{
    public string? MachineId
    {
        get
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry64);
                    using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    return key?.GetValue("MachineGuid") as string;
                }

                // Fall back to the stable identifiers a Linux install keeps, and take
                // whichever is actually there.
                foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        string? value = File.ReadAllText(path).Trim();
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Leave it unread rather than inventing one.
            }
            return null;
        }
    }

    public string UserName => Environment.UserName;
}
