/*
 * Runs the tunnel worker as a Windows service named after the installation, sharing one
 * cancellation source between start, stop and shutdown. Start runs the worker on the thread pool
 * and blocks until it reports ready, while stop and shutdown cancel it and wait for it to finish.
 * A worker that faults sets exit code 1 (a cancellation after a requested stop is no fault), and
 * one that ends on its own stops the service.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;

[SupportedOSPlatform("windows")]
internal sealed class TunnelServiceHost : ServiceBase
{
    private readonly string installationId;
    private readonly CancellationTokenSource stopping = new();
    private Task? worker;

    private TunnelServiceHost(string installationId)
    {
        this.installationId = installationId;
        ServiceName = installationId + ".Tunnel";
        CanStop = true;
        CanShutdown = true;
        AutoLog = false;
    }

    internal static int Run(string installationId)
    {
        using TunnelServiceHost service = new(installationId);
        Run(service);
        return service.ExitCode;
    }

    protected override void OnStart(string[] args)
    {
        TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        worker = StartWorkerAsync(ready);
        try
        {
            ready.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        }
        catch
        {
            // Cancels the worker and waits for it to unwind before rethrowing the timeout or
            // startup error, so the service manager sees a failed start.
            stopping.Cancel();
            try
            {
                worker.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
            throw;
        }
        _ = ObserveWorkerAsync(worker);
    }

    private async Task StartWorkerAsync(TaskCompletionSource ready)
    {
        try
        {
            await Task.Run(() => CalroTor.Core.Connection.WindowsTunnelService.RunAsync(
                installationId,
                ready,
                stopping.Token));
        }
        catch (Exception ex)
        {
            // Faults ready so that OnStart's wait fails at once instead of waiting out its ten
            // seconds.
            ready.TrySetException(ex);
            throw;
        }
    }

    private async Task ObserveWorkerAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            ExitCode = 1;
        }
        // A worker that ends on its own stops the tunnel service.
        if (!stopping.IsCancellationRequested)
        {
            Stop();
        }
    }

    protected override void OnStop()
    {
        // Asks the service manager for 20 seconds, which is more than the 18-second wait in
        // FinishWorker.
        RequestAdditionalTime(20000);
        FinishWorker();
    }

    protected override void OnShutdown()
    {
        FinishWorker();
    }

    private void FinishWorker()
    {
        stopping.Cancel();
        try
        {
            worker?.WaitAsync(TimeSpan.FromSeconds(18)).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            // A worker that is still running 18 seconds after cancellation ends the whole process
            // with exit code 1.
            Environment.Exit(1);
        }
        catch (OperationCanceledException)
        {
            // A worker that honours the cancellation by throwing has stopped cleanly.
        }
        catch (Exception)
        {
            ExitCode = 1;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            stopping.Dispose();
        }
        base.Dispose(disposing);
    }
}
