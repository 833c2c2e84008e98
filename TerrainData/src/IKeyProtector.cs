/*
 * Picks a per-platform protector that turns a secret's bytes into an encrypted blob and back. On
 * Windows the work is handed to DPAPI under the current user's scope. On Linux every call derives
 * a 32-byte AES-GCM key with HKDF-SHA256 from the machine identifier file and the effective user
 * id. The blob is written as one version byte, a 12-byte nonce, a 16-byte tag and then the
 * ciphertext. Because the key is derived again on every call, a blob only opens under the same
 * machine identifier and user id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Terrain.Data;

/// <summary>
/// Encrypts a small secret for this user on this computer. Windows uses
/// DPAPI's per-user secret; Linux derives its own from the machine
/// identifier and the user id.
/// </summary>
public interface IKeyProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] protectedData);

    /// <summary>The platform's protector.</summary>
    public static IKeyProtector Create()
    {
        // On any other platform this throws at creation, so a SecretStore cannot be constructed
        // there.
        return OperatingSystem.IsWindows()
            ? new WindowsKeyProtector()
            : OperatingSystem.IsLinux()
                ? new LinuxKeyProtector()
                : throw new PlatformNotSupportedException(
                    "API keys can only be stored on Windows and Linux.");
    }
}

/// <summary>DPAPI's per-user secret.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsKeyProtector : IKeyProtector
{
    /// <summary>
    /// No optional entropy is passed, so the blob depends only on the user's DPAPI secret, and
    /// Unprotect must also pass null.
    /// </summary>
    public byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedData) =>
        ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
}

/// <summary>
/// Linux has no per-user encryption service, so the key is encrypted with a
/// secret derived from the machine's identifier and this user's id.
/// </summary>
public sealed class LinuxKeyProtector : IKeyProtector
{
    private readonly string _machineIdFile;
    private readonly Func<uint> _userId;
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// The parameters let a different identifier file or user id source be supplied; by default the
    /// real file and geteuid are used.
    /// </summary>
    public LinuxKeyProtector(
        string machineIdFile = "/etc/machine-id",
        Func<uint>? userId = null)
    {
        _machineIdFile = machineIdFile;
        _userId = userId ?? (() => Interop.GetUserId());
    }

    private byte[] DeriveKey()
    {
        if (!File.Exists(_machineIdFile))
            throw new CryptographicException(
                $"{_machineIdFile} is missing, so the API key cannot be protected on this computer.");

        // Trim removes surrounding whitespace such as a trailing newline, so it does not become
        // part of the secret.
        var machine = File.ReadAllText(_machineIdFile).Trim();
        if (machine.Length == 0)
            throw new CryptographicException(
                $"{_machineIdFile} is empty, so the API key cannot be protected on this computer.");

        // For example, identifier "abc" and user id 1000 give the UTF-8 bytes of "abc:1000".
        var secret = Encoding.UTF8.GetBytes($"{machine}:{_userId()}");
        // No salt is used, and the info string binds the key to this purpose. Changing the string
        // or the secret's format makes every stored blob fail to decrypt.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, null, Encoding.UTF8.GetBytes("Terrain API key v1"));
    }

    public byte[] Protect(byte[] plain)
    {
        var key = DeriveKey();
        // A fresh random nonce on every call means encrypting the same key twice gives different
        // blobs, and the nonce is stored with the blob for decryption.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plain, ciphertext, tag);

        // One byte of version, so the format can change without every stored
        // key turning into garbage.
        var result = new List<byte> { Version };
        // For a 10-byte key the blob is 1 + 12 + 16 + 10 = 39 bytes.
        result.AddRange(nonce);
        result.AddRange(tag);
        result.AddRange(ciphertext);
        return result.ToArray();
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        // The shortest valid blob is 29 bytes, which is what an empty plaintext produces.
        if (protectedData.Length < 1 + NonceSize + TagSize || protectedData[0] != Version)
            throw new CryptographicException("The key file is damaged or of an unknown version.");

        var key = DeriveKey();
        var nonce = protectedData.AsSpan(1, NonceSize);
        var tag = protectedData.AsSpan(1 + NonceSize, TagSize);
        var ciphertext = protectedData.AsSpan(1 + NonceSize + TagSize);
        var plain = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, TagSize);
        // A tag mismatch, caused by a different machine, a different user or altered bytes, throws
        // a CryptographicException subtype, which SecretStore.Load turns into "".
        aes.Decrypt(nonce, ciphertext, tag, plain);
        return plain;
    }

    // geteuid() has no C# wrapper and there is no .NET API for the effective
    // user id, so declare just that.
    private static class Interop
    {
        [DllImport("libc")]
        private static extern uint geteuid();

        public static uint GetUserId() => geteuid();
    }
}
