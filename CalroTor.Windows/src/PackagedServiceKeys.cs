/*
 * Loads an AES-GCM encrypted JSON blob from two embedded resources once, on first use, and exposes
 * the master key and source URL list it contains. The envelope is a version byte, then a nonce, a
 * tag and the ciphertext, and it is decrypted with the 32-byte key-material resource. Any problem
 * with size, version, authentication or JSON shape makes the read methods throw rather than return
 * partial data.
 */
namespace CalroTor.Windows;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>AES-GCM service envelope and key material hidden in assembly resources.</summary>
static class PackagedServiceKeys
{
    const string EnvelopeResource = "CalroTor.Windows.Release.ServiceKeyEnvelope", MaterialResource = "CalroTor.Windows.Release.ServiceKeyMaterial";
    /// <summary>
    /// With a 12-byte nonce and a 16-byte tag the header is 1 + 12 + 16 = 29 bytes, so ciphertext
    /// starts at offset 29. An envelope of exactly 29 bytes decrypts to empty text, which then
    /// fails JSON parsing.
    /// </summary>
    const int MaterialLength = 32, NonceLength = 12, TagLength = 16, EnvelopeHeaderLength = 1 + NonceLength + TagLength,
        MaxEnvelopeLength = 32 * 1024;
    sealed record ServiceConfiguration(string MasterKey, IReadOnlyList<string> OssUrls);

    readonly static Lazy<ServiceConfiguration> Configuration = new(() =>
    {
        var envelope = Resources.Bytes(EnvelopeResource);
        var material = Resources.Bytes(MaterialResource);
        try
        {
            if (material.LongLength != MaterialLength || envelope.LongLength is < EnvelopeHeaderLength or > MaxEnvelopeLength)
                throw new CryptographicException("Packaged service keys are missing.");
            if (envelope[0] != 1) throw new CryptographicException("Unsupported packaged service key version.");
            var nonce = envelope.AsSpan(1, NonceLength);
            var tag = envelope.AsSpan(1 + NonceLength, TagLength);
            var ciphertext = envelope.AsSpan(EnvelopeHeaderLength);
            var plaintext = new byte[ciphertext.Length];
            try
            {
                using (var cipher = new AesGcm(material, TagLength))
                    cipher.Decrypt(nonce, ciphertext, tag, plaintext);
                using var document = JsonDocument.Parse(Encoding.UTF8.GetString(plaintext));
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("masterKey", out var masterKey) || masterKey.ValueKind != JsonValueKind.String)
                    throw new CryptographicException("Invalid packaged service keys.");
                if (!root.TryGetProperty("ossUrls", out var sources) || sources.ValueKind != JsonValueKind.Array)
                    throw new CryptographicException("Invalid packaged OSS sources.");
                // Every entry must be a non-empty string or the whole load fails. An empty array
                // is accepted and yields no URLs.
                var urls = sources.EnumerateArray().Select(item =>
                    item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } value
                        ? value : throw new CryptographicException("Invalid packaged OSS source.")).ToArray();
                return new ServiceConfiguration(masterKey.GetString() ?? throw new CryptographicException("Invalid packaged master key."), urls);
            }
            finally { CryptographicOperations.ZeroMemory(plaintext); }
        }
        finally { CryptographicOperations.ZeroMemory(material); CryptographicOperations.ZeroMemory(envelope); }
    });

    public static string? ReadMasterKey() => Configuration.Value?.MasterKey;
    public static IReadOnlyList<string>? ReadOssUrls() => Configuration.Value?.OssUrls;
}
