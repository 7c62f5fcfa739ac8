/*
 * The installed tunnel service. It listens on the installation's start pipe for any signed-in
 * user, reads one TunnelServiceStart per connection, and opens a leased tunnel session for that
 * caller's process and user on the session pipe named by the token. The reply is true once the
 * session's pipe listens, or the failure that stopped it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CalroTor.Core.Connection;

/// <summary>
/// Every member here uses Windows-only features: pipes with access lists, impersonation and service
/// control.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsTunnelService
{
    /// <summary>
    /// The method signals ready once the first start pipe exists. It then serves one connection at
    /// a time until cancelled, and on the way out it waits for every session it started.
    /// </summary>
    public static async Task RunAsync(string installationId, TaskCompletionSource ready, CancellationToken cancellationToken)
    {
        var users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        var sessions = new List<Task>();
        // FirstPipeInstance makes this creation fail if another process already owns the name. A
        // limit of two lets the next listener exist while one connection is still being handled.
        var accept = WindowsTunnelServicePipe.Listen(installationId + ".Tunnel.Start.v1", users, connectionLimit: 2);
        ready.TrySetResult();
        try
        {
            while (true)
            {
                await accept.WaitForConnectionAsync(cancellationToken);
                // The connected instance is disposed at the end of this iteration, after the reply
                // has been written.
                using var pipe = accept;
                // The next listener is created before this connection is handled. replaceExisting
                // is false because this process already owns the name, and FirstPipeInstance would
                // fail.
                accept = WindowsTunnelServicePipe.Listen(installationId + ".Tunnel.Start.v1", users, connectionLimit: 2, replaceExisting: false);
                // A bad frame, a broken pipe or a refused step from one caller is swallowed, so
                // the loop keeps accepting.
                try
                {
                    // Finished sessions are dropped here so the list holds only running ones.
                    sessions.RemoveAll(static session => session.IsCompleted);
                    var started = await OpenSessionAsync(installationId, pipe, sessions, cancellationToken);
                    // A null result means the session started: the value is true and no failure is
                    // sent. Otherwise the failure goes back and the value is false.
                    await TunnelWire.WriteAsync(pipe, new TunnelResponse(1, started, TunnelWire.Value(started is null)), cancellationToken);
                }
                catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException
                    or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                {
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Once the loop ends, the waiting listener is closed and RunAsync returns only after
            // every session has ended.
            accept.Dispose();
            await Task.WhenAll(sessions);
        }
    }

    private static async Task<CoreFailure?> OpenSessionAsync(string installationId, NamedPipeServerStream pipe, List<Task> sessions,
        CancellationToken cancellationToken)
    {
        // The start message may be at most 1024 bytes.
        var start = await TunnelWire.ReadAsync<TunnelServiceStart>(pipe, cancellationToken, 1024);
        // A start needs version 1, a non-empty token and the pipe client's process id; anything
        // else gets TunUnavailable.
        if (start.Version != 1 || start.Token == Guid.Empty || !TunnelWire.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId))
            return CoreFailure.TunUnavailable;
        SecurityIdentifier? sid = null;
        // RunAsClient impersonates the caller while the lambda runs, so GetCurrent(true) reads the
        // caller's token. Outside impersonation it would return null.
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(true);
            sid = identity?.User;
        });
        // Without the caller's SID or a protected run directory, no session starts.
        if (sid is null || MihomoEngine.GetProtectedRunDirectory(installationId) is not { } directory)
            return CoreFailure.UntrustedInstallation;
        var client = Process.GetProcessById((int)processId);
        // Reading SafeHandle opens a handle to the client now, so the session keeps referring to
        // this process.
        _ = client.SafeHandle;
        // RunContinuationsAsynchronously stops the broker's completion from running the rest of
        // this accept loop on the broker's thread.
        var sessionReady = new TaskCompletionSource<CoreFailure?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The session joins the list before its readiness is awaited, so shutdown still waits for
        // it if the reply fails.
        sessions.Add(RunSessionAsync(installationId, directory, sid, start.Token, client, sessionReady, cancellationToken));
        return await sessionReady.Task;
    }

    private static async Task RunSessionAsync(string installationId, string directory, SecurityIdentifier sid, Guid token, Process client,
        TaskCompletionSource<CoreFailure?> sessionReady, CancellationToken cancellationToken)
    {
        // The client process handle is released when the leased session ends.
        using (client)
            await WindowsTunnelBroker.RunLeasedSessionAsync(installationId, directory, sid, token, client, sessionReady, cancellationToken);
    }
}

/// <summary>Creates the tunnel pipes: readable and writable only by the given user, with LocalSystem in full control.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsTunnelServicePipe
{
    /// <summary>
    /// SetAccessRuleProtection(true, false) drops inherited rules, so only the two rules added
    /// below apply.
    /// </summary>
    internal static NamedPipeServerStream Listen(string name, SecurityIdentifier sid, int connectionLimit, bool replaceExisting = true)
    {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Asynchronous is needed for the awaited connection waits. The zero buffer sizes passed
        // next leave buffering to the system.
        var options = PipeOptions.Asynchronous | (replaceExisting ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, connectionLimit, PipeTransmissionMode.Byte, options, 0, 0, security);
    }
}
