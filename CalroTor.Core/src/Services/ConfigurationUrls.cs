/*
 * Turns configuration text into an absolute HTTPS Uri, or null, and never throws for bad input.
 * Https resolves the value against an optional base and rejects control characters, backslashes,
 * user info, oversized values and, when asked, fragments. Gateway trims trailing slashes, calls
 * Https with fragments disallowed, and then checks the path text.
 */
namespace CalroTor.Core.Services;

/// <summary>Strict HTTPS URL policy for values parsed from editable configuration files.</summary>
internal static class ConfigurationUrls
{
    public static Uri? Https(string raw, Uri? baseUri = null, bool allowFragment = true, int maxBytes = 2048)
    {
        var value = raw.Trim();
        if (value.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(value) > maxBytes || value.Any(c => char.IsControl(c) || c is '\\'))
            return null;
        if ((baseUri == null ? !Uri.TryCreate(value, UriKind.Absolute, out var absolute) : !Uri.TryCreate(baseUri, value, out absolute)) ||
            absolute is null || absolute.Scheme != Uri.UriSchemeHttps || absolute.Host.Length == 0 || absolute.UserInfo.Length != 0 ||
            absolute.Port is < 1 or > ushort.MaxValue || (!allowFragment && value.Contains('#')))
            return null;
        // The authority is taken from the normalized AbsoluteUri and ends at the first '/', '?' or
        // '#'. Any '@' found in it rejects the value, beyond what the UserInfo check already
        // caught.
        var authority = absolute.AbsoluteUri.AsSpan("https://".Length);
        var end = authority.IndexOfAny('/', '?', '#');
        if (end >= 0)
            authority = authority[..end];
        return authority.Contains('@') ? null : absolute;
    }

    /// <summary>Validates a gateway URL: HTTPS without query or fragment, and no encoded separators or dot segments in its path.</summary>
    public static Uri? Gateway(string raw)
    {
        var value = raw.Trim().TrimEnd('/');
        var uri = Https(value, null, false);
        if (uri is null || value.Contains('?'))
            return null;
        var pathStart = value.IndexOf('/', value.IndexOf("://", StringComparison.Ordinal) + 3);
        if (pathStart < 0)
            return uri;
        var path = value[pathStart..];
        // Encoded slashes or backslashes reject the value, and so do '.' or '..' segments, even
        // when they appear only after decoding.
        if (path.Contains("%2f", StringComparison.OrdinalIgnoreCase) || path.Contains("%5c", StringComparison.OrdinalIgnoreCase) ||
            Uri.UnescapeDataString(path).Split('/').Any(part => part is "." or ".."))
            return null;
        return uri;
    }
}
