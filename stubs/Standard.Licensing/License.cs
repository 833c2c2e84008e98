/*
 * Stands in for the Standard.Licensing library, which NuGet does not serve. Holds only what
 * LicenseService calls: License.Load, Validate, Expiration and AdditionalAttributes.Get.
 * The licence file is its own UTF-8 JSON document:
 *   { "expiration": "2031-12-31T00:00:00Z",
 *     "attributes": { "product": "...", "edition": "...", "license_key": "..." },
 *     "signature": "<base64 ECDSA P-256 / SHA-256 signature, IEEE P1363 r|s, over SignedBytes>" }
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Standard.Licensing.Validation;

namespace Standard.Licensing;

/// <summary>
/// A loaded licence file. Loading checks only its shape; the signature is checked by
/// <c>Validate().Signature(key).AssertValidLicense()</c>, and expiry is left to the caller.
/// </summary>
public sealed class License
{
    readonly string _expirationText;
    readonly Dictionary<string, string> _attributes;

    internal byte[] Signature { get; }

    License(string expirationText, Dictionary<string, string> attributes, byte[] signature)
    {
        _expirationText = expirationText;
        _attributes = attributes;
        Signature = signature;
        Expiration = DateTime.Parse(expirationText, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        AdditionalAttributes = new LicenseAttributes(attributes);
    }

    /// <summary>When the licence ends, in UTC.</summary>
    public DateTime Expiration { get; }

    /// <summary>The licence's named values; never null.</summary>
    public LicenseAttributes AdditionalAttributes { get; }

    /// <summary>
    /// Reads a licence file. Throws on anything that is not one: bad JSON, a missing or
    /// non-string field, a repeated attribute, a signature that is not base64.
    /// </summary>
    public static License Load(Stream stream)
    {
        using JsonDocument document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        Dictionary<string, string> attributes = new(StringComparer.Ordinal);
        foreach (JsonProperty attribute in root.GetProperty("attributes").EnumerateObject())
            attributes.Add(attribute.Name, Text(attribute.Value));
        return new License(Text(root.GetProperty("expiration")), attributes,
            root.GetProperty("signature").GetBytesFromBase64());
    }

    /// <summary>Begins the checks of this licence.</summary>
    public LicenseValidation Validate() => new(this);

    internal byte[] SignedBytes() => SignedBytes(_expirationText, _attributes);

    /// <summary>
    /// The bytes the signature covers: the expiration text as written in the file, then each
    /// attribute name and value in ordinal order of the names, each written as a netstring
    /// (UTF-8 byte count, ':', the UTF-8 bytes, ','). The issuer of a file signs the same bytes.
    /// </summary>
    public static byte[] SignedBytes(string expiration, IEnumerable<KeyValuePair<string, string>> attributes)
    {
        using MemoryStream bytes = new();
        void Put(string text)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(text);
            bytes.Write(Encoding.ASCII.GetBytes(utf8.Length.ToString(CultureInfo.InvariantCulture) + ":"));
            bytes.Write(utf8);
            bytes.WriteByte((byte)',');
        }
        Put(expiration);
        foreach ((string name, string value) in attributes.OrderBy(a => a.Key, StringComparer.Ordinal))
        {
            Put(name);
            Put(value);
        }
        return bytes.ToArray();
    }

    static string Text(JsonElement element) => element.ValueKind == JsonValueKind.String
        ? element.GetString()!
        : throw new FormatException("a licence field is not a string");
}

/// <summary>The named values a licence carries.</summary>
public sealed class LicenseAttributes
{
    readonly IReadOnlyDictionary<string, string> _values;

    internal LicenseAttributes(IReadOnlyDictionary<string, string> values) => _values = values;

    /// <summary>The value of the attribute, or null when the licence does not carry it.</summary>
    public string? Get(string key) => _values.GetValueOrDefault(key);
}
