/*
 * Converts license key segments between bytes and unpadded URL-safe base64, and holds the key
 * prefix and the JSON options (camel-case string enums that also accept integers).
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraVia.Core.Licensing;

/// <summary>Shared encoding for license keys: the key prefix, base64url and the JSON options.</summary>
internal static class LicenseJson
{
    public const string Prefix = "OBRETOR1.";

    public static string B64(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding B64 strips: a 6-character segment gets (4 - 2) % 4 = 2 '=' signs,
        // and a multiple of 4 gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };
}
