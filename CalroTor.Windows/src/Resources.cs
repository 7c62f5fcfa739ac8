/*
 * Reads a resource embedded in the application assembly by its logical name. A missing resource
 * gives an empty array, which the caller's length checks then reject.
 */
namespace CalroTor.Windows;

static class Resources
{
    public static byte[] Bytes(string name)
    {
        using var stream = typeof(Resources).Assembly.GetManifestResourceStream(name);
        if (stream is null) return [];
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
