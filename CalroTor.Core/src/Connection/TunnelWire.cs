/*
 * The framing that the tunnel client, the broker and the service share: each message is a
 * four-byte little-endian length followed by that many bytes of UTF-8 JSON. The pipe checks tell
 * who is on the other end of a Windows named pipe by its process.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CalroTor.Core.Services;

namespace CalroTor.Core.Connection;

internal static partial class TunnelWire
{
    internal static string PipeName(string installationId, Guid token) => $"{installationId}.Tunnel.{token:N}";

    internal static JsonElement Value<T>(T value) => JsonSerializer.SerializeToElement(value);

    internal static T ReadValue<T>(JsonElement value) => value.Deserialize<T>() ?? throw new InvalidDataException();

    internal static async Task WriteAsync<T>(Stream pipe, T message, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await pipe.WriteAsync(frame, cancellationToken);
        await pipe.FlushAsync(cancellationToken);
    }

    /// <summary>A length of zero, a negative one or one over limit is refused before reading the body.</summary>
    internal static async Task<T> ReadAsync<T>(Stream pipe, CancellationToken cancellationToken, int limit)
    {
        var header = new byte[4];
        await pipe.ReadExactlyAsync(header, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 1 || length > limit) throw new InvalidDataException();
        var body = new byte[length];
        await pipe.ReadExactlyAsync(body, cancellationToken);
        return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException();
    }

    /// <summary>The connected client must be the launching process itself.</summary>
    [SupportedOSPlatform("windows")]
    internal static bool IsClient(NamedPipeServerStream pipe, Process client)
        => GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var id) && id == (uint)client.Id;

    /// <summary>The pipe server must run from the expected broker image.</summary>
    [SupportedOSPlatform("windows")]
    internal static bool IsServer(NamedPipeClientStream pipe, string image)
        => GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var id) && HasImage(id, image);

    /// <summary>The pipe server must be the installation's service, running from its image.</summary>
    [SupportedOSPlatform("windows")]
    internal static bool IsService(NamedPipeClientStream pipe, string installationId, string image)
        => BrandConfiguration.IsValidInstallationId(installationId) && IsServer(pipe, image);

    /// <summary>Starts the installation's tunnel service when it is stopped and waits until it runs.</summary>
    [SupportedOSPlatform("windows")]
    internal static async Task EnsureServiceAsync(string installationId, CancellationToken cancellationToken)
    {
        using var service = new System.ServiceProcess.ServiceController(installationId + ".Tunnel");
        if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) service.Start();
        while (true)
        {
            service.Refresh();
            if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running) return;
            await Task.Delay(200, cancellationToken);
        }
    }

    /// <summary>
    /// Reads the process's full image path with limited-information access, which an unelevated
    /// caller is granted even for an elevated broker or the service.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool HasImage(uint id, string image)
    {
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, id);
        var name = new char[32768];
        var length = (uint)name.Length;
        return !process.IsInvalid && QueryFullProcessImageName(process, 0, name, ref length)
            && string.Equals(new string(name, 0, (int)length), image, StringComparison.OrdinalIgnoreCase);
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryFullProcessImageName(Microsoft.Win32.SafeHandles.SafeProcessHandle process, uint flags, [Out] char[] name, ref uint size);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);
}

internal sealed record TunnelServiceStart(int Version, Guid Token);
