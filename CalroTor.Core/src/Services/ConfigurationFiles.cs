/*
 * Loads a configuration file whole only when its length is from one byte up to the caller's limit.
 * It then decodes the bytes as UTF-8 that throws on invalid bytes, and strips a leading byte order
 * mark. IsReadFailure groups the exceptions that these reads and later JSON parsing can raise, so
 * callers can catch them as one case.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace CalroTor.Core.Services;

/// <summary>Reads user-controlled configuration as strict UTF-8 with a size ceiling.</summary>
internal static class ConfigurationFiles
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static string ReadText(string path, int limit)
        => StrictUtf8.GetString(ReadLimited(path, limit)).TrimStart('\uFEFF');

    public static byte[] ReadLimited(string path, int limit)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadLimited(file, limit);
    }

    public static byte[] ReadLimited(Stream stream, int limit)
    {
        if (stream.Length <= 0 || stream.Length > limit)
            throw new FormatException();
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // Any byte left after the array is filled means the stream grew past its reported Length,
        // so the content is rejected rather than cut short.
        if (stream.ReadByte() != -1)
            throw new FormatException();
        return bytes;
    }

    public static bool IsReadFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or
            JsonException or FormatException or InvalidOperationException or KeyNotFoundException or OverflowException;
}
