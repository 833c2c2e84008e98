/*
 * A licence server for the licensing tests: answers validate, license-file and release-link on
 * 127.0.0.1 with what the test sets, and signs licence files with a key pair the test makes.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Standard.Licensing;
using Terrain.Licensing;

namespace Terrain.Tests;

sealed class LicensingServer : IDisposable
{
    readonly HttpListener _listener = new();

    /// <summary>Status of every answer; anything but 200 is no answer to the service.</summary>
    public int Status = 200;
    /// <summary>The validate reason; "ok" accepts, the rest reject.</summary>
    public string Reason = "ok";
    public byte[] File = [];
    public string Link = "";
    public int Calls;

    public string ApiBase { get; }

    public LicensingServer()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ApiBase = $"http://127.0.0.1:{port}/license/api";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            Interlocked.Increment(ref Calls);
            (string type, byte[] body) = context.Request.Url!.Segments[^1] switch
            {
                "license-file" => ("application/octet-stream", File),
                "release-link" => ("application/json", JsonSerializer.SerializeToUtf8Bytes(new { valid = true, url = Link })),
                _ => ("application/json", JsonSerializer.SerializeToUtf8Bytes(new { valid = Reason == "ok", reason = Reason })),
            };
            context.Response.StatusCode = Status;
            context.Response.ContentType = type;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>A licence file for <paramref name="key"/> in the stand-in's format, signed by <paramref name="signer"/>.</summary>
    public static byte[] Sign(ECDsa signer, string key, string expiration = "2099-12-31T00:00:00Z")
    {
        Dictionary<string, string> attributes = new()
        {
            ["product"] = LicenseService.PRODUCT,
            ["edition"] = "standard",
            ["license_key"] = key,
        };
        byte[] signature = signer.SignData(License.SignedBytes(expiration, attributes), HashAlgorithmName.SHA256);
        return JsonSerializer.SerializeToUtf8Bytes(new { expiration, attributes, signature });
    }

    public void Dispose() => _listener.Close();
}
