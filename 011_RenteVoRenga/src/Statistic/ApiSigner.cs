/*
 * Builds per-request authentication headers: an HMAC-SHA256 signature keyed by the API key covers
 * the method, path, Unix-seconds timestamp, a random nonce and the SHA-256 hex digest of the body,
 * joined by newlines, and is returned with the key, timestamp and nonce as header values.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenteVo.Renga.Statistic;

public class ApiSigner
{
    private readonly string _apiKey;

    public ApiSigner(string apiKey)
    {
        _apiKey = apiKey;
    }

    public Dictionary<string, string> GenerateHeaders(string method, string path, string? body = null)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = Guid.NewGuid().ToString();
        var contentHash = "";

        if (!string.IsNullOrEmpty(body))
        {
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(body));
            // Hex is lowercase with the dashes removed, so bytes 0xAB 0x01 become "ab01"; a null
            // or empty body leaves the digest field empty in the signed string.
            contentHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        var stringToSign = $"{method}\n{path}\n{timestamp}\n{nonce}\n{contentHash}";
        var signature = "";

        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_apiKey)))
        {
            var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
            signature = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        return new Dictionary<string, string>
        {
            { "X-Api-Key", _apiKey },
            { "X-Timestamp", timestamp },
            { "X-Nonce", nonce },
            { "X-Signature", signature }
        };
    }
}
