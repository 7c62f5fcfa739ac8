/*
 * Queues balloon notices from the UI thread and shows them one at a time on a single background
 * STA worker. For each item, the worker creates a Shell user-notification COM object and blocks in
 * its Show call while that call polls. A generation counter, read and written under one lock,
 * marks which queued or showing items are still wanted. Clear bumps the counter, so older items
 * are skipped before display, stop polling and ignore clicks. A click is passed back to the UI
 * thread and runs the item's action only if the item is still current. The cloned icon is disposed
 * by Dispose, or by the exiting worker if one is still running when Dispose is called.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace CalroTor.Windows.Platform;

/// <summary>
/// Shows native Windows balloons through <c>IUserNotification2</c>.
/// </summary>
internal sealed partial class TicketDesktopNotifications : IDisposable
{
    const uint InformationIcon = 0x00000001; // NIIF_INFO
    const uint CustomIcon = 0x00000004; // NIIF_USER
    const uint RespectQuietTime = 0x00000080; // NIIF_RESPECT_QUIET_TIME

    // Vista and later own the notification's visibility duration.
    const uint KeepVisibleMilliseconds = 12_000;
    /// <summary>
    /// Poll interval passed to Show; it bounds how long a Clear, Dispose or click takes to end a
    /// blocked Show call.
    /// </summary>
    const uint CancellationPollMilliseconds = 250;

    // HRESULT_FROM_WIN32(ERROR_CANCELLED).
    const int NotificationCancelled = unchecked((int)0x800704c7);

    /// <summary>
    /// Captured at construction, so the instance must be created on the UI thread that later runs
    /// click actions; each public method checks it is called on that thread.
    /// </summary>
    readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    readonly object gate = new();
    readonly Queue<Notification> queue = new();
    readonly Icon? icon;
    /// <summary>
    /// Each item stores the value at enqueue time; an item is current only while this is unchanged
    /// and the instance is not disposed.
    /// </summary>
    long generation;
    bool running;
    bool disposed;

    /// <summary>
    /// The clone gives this instance its own icon to dispose, independent of the caller's.
    /// </summary>
    public TicketDesktopNotifications(Icon? icon = null) =>
        this.icon = (Icon?)icon?.Clone();

    /// <param name="activate">
    /// Runs on the UI thread only if this native balloon is the latest one
    /// that is still tracked by this feature.
    /// </param>
    public void Show(string title, string text, Action activate)
    {
        dispatcher.VerifyAccess();

        lock (gate)
        {
            // Blank text is dropped silently; only the text is checked, not the title.
            if (disposed || string.IsNullOrWhiteSpace(text))
                return;

            // Title and text are cut to 63 and 255 characters, which leaves room for the
            // terminator in Shell's fields.
            queue.Enqueue(new(
                Shorten(title, 63),
                Shorten(text, 255),
                activate,
                generation));

            // Checked and set under the same lock Drain uses to clear it, so at most one worker
            // runs, and an item enqueued as the worker exits is either dequeued by it or starts a
            // new worker.
            if (running)
                return;

            var worker = new Thread(Drain)
            {
                IsBackground = true,
                Name = "Support ticket desktop notifications"
            };
            worker.SetApartmentState(ApartmentState.STA);
            running = true;
            worker.Start();
        }
    }

    /// <summary>
    /// Suppress queued or still-pollable balloons. A notification already
    /// handed to Shell may remain in the OS Action Center.
    /// </summary>
    public void Clear()
    {
        dispatcher.VerifyAccess();

        lock (gate)
        {
            // Wraparound is harmless because only equality with an item's stored value matters;
            // balloons already showing end at their next poll.
            unchecked { ++generation; }
            queue.Clear();
        }
    }

    public void Dispose()
    {
        dispatcher.VerifyAccess();
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            queue.Clear();
            // A running worker may still be using the icon, so it disposes the icon itself once it
            // finds the queue empty.
            if (!running)
                icon?.Dispose();
        }
    }

    void Drain()
    {
        while (true)
        {
            Notification item;
            lock (gate)
            {
                // ShowNative runs outside the lock and blocks for the whole balloon, so items
                // display strictly one after another.
                if (!queue.TryDequeue(out item))
                {
                    running = false;
                    if (disposed)
                        icon?.Dispose();
                    break;
                }
            }

            // Checked again because Clear or Dispose may have run while the previous balloon was
            // showing.
            if (IsCurrent(item))
                ShowNative(item);
        }
    }

    void ShowNative(Notification item)
    {
        object? native = null;
        try
        {
            native = new UserNotificationComObject();
            var notification = (IUserNotification2)native;

            // Uses the quiet-time flag, plus the custom icon when one was given or the information
            // icon otherwise.
            uint flags = RespectQuietTime |
                (icon is null ? InformationIcon : CustomIcon);

            Marshal.ThrowExceptionForHR(notification.SetIconInfo(
                (icon ?? SystemIcons.Application).Handle,
                item.Title));
            Marshal.ThrowExceptionForHR(notification.SetBalloonInfo(
                item.Title,
                item.Text,
                flags));
            Marshal.ThrowExceptionForHR(notification.SetBalloonRetry(
                KeepVisibleMilliseconds, 0, 0));

            // A Clear or Dispose during setup skips the blocking Show.
            if (!IsCurrent(item))
                return;

            var callback = new Callback(this, item);
            // Blocks this worker until the balloon ends or polling stops; one object serves as
            // both the continuation and the click handler.
            int shown = notification.Show(
                callback,
                CancellationPollMilliseconds,
                callback);

            // A cancelled result, as when QueryContinue stops polling, counts as a normal end;
            // other failures throw into the catch below.
            if (shown != NotificationCancelled)
                Marshal.ThrowExceptionForHR(shown);
            // Keeps the callback reachable until Show has returned.
            GC.KeepAlive(callback);
        }
        catch (Exception ex) when (
            ex is ExternalException or InvalidCastException or TypeLoadException)
        {
            // The balloon is secondary. Shell interop failure must not disturb
            // the already-authoritative in-window ticket cue.
            System.Diagnostics.Trace.TraceWarning(
                "Windows could not show a support ticket notification (0x{0:X8}).",
                ex.HResult);
        }
        finally
        {
            // Releases the COM object on this worker whether Show succeeded, failed or was
            // skipped.
            if (native is not null)
                Marshal.FinalReleaseComObject(native);
        }
    }

    bool IsCurrent(Notification item)
    {
        lock (gate)
            return !disposed && item.Generation == generation;
    }

    void Activate(Notification item)
    {
        // Avoids posting work to a dispatcher that is shutting down.
        if (!IsCurrent(item) || dispatcher.HasShutdownStarted)
            return;

        _ = dispatcher.InvokeAsync(() =>
        {
            // Checked again on the UI thread, since Clear or Dispose may run between the post and
            // its execution.
            if (IsCurrent(item))
                item.Activate();
        });
    }

    /// <summary>
    /// Shortens the text so that, with the final native terminator, it stays
    /// within Shell's terminator-inclusive maximum for each field.
    /// </summary>
    static string Shorten(string value, int length)
    {
        string text = value.Replace('\0', ' ').Trim();
        if (text.Length <= length)
            return text;

        // Reserves one character for the ellipsis: for a 300-character text and length 255, 254
        // characters plus "…" give 255. If character 253 is a high surrogate, the cut moves to 253
        // so the pair is not split.
        int prefixLength = length - 1;
        if (char.IsHighSurrogate(text[prefixLength - 1]))
            --prefixLength;

        return text[..prefixLength] + "\u2026";
    }

    sealed record Notification(
        string Title, string Text, Action Activate, long Generation);

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    sealed class Callback :
        IQueryContinue,
        IUserNotificationCallback
    {
        readonly TicketDesktopNotifications owner;
        readonly Notification item;
        /// <summary>
        /// Set by the first click and read by QueryContinue during polling.
        /// </summary>
        int clicked;

        public Callback(TicketDesktopNotifications owner, Notification item)
        {
            this.owner = owner;
            this.item = item;
        }

        public int QueryContinue()
        {
            // Returns 0 to keep polling while the item is current and unclicked; 1 stops polling
            // after a click, Clear or Dispose.
            return owner.IsCurrent(item) && Volatile.Read(ref clicked) == 0
                ? 0
                : 1;
        }

        public int OnBalloonUserClick(nint point)
        {
            // The exchange lets only the first click activate, even when clicks race.
            if (Interlocked.Exchange(ref clicked, 1) == 0)
                owner.Activate(item);
            return 0;
        }

        // Not requested; kept explicitly harmless if alternate flags ever arrive.
        public int OnLeftClick(nint point) => 0;

        public int OnContextMenu(nint point) => 0;
    }

    // The Shell's user notification class (CLSID_UserNotification).
    [ComImport]
    [Guid("0010890E-8789-413C-ADBC-48F5B511B3AF")]
    class UserNotificationComObject
    {
    }

    [ComImport]
    [Guid("215913CC-57EB-4FAB-AB5A-E5FA7BEA2A6C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IUserNotification2
    {
        [PreserveSig]
        int SetBalloonInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string title,
            [MarshalAs(UnmanagedType.LPWStr)] string text,
            uint flags);

        [PreserveSig]
        int SetBalloonRetry(
            uint showTime,
            uint retryInterval,
            uint retryCount);

        [PreserveSig]
        int SetIconInfo(
            nint handle,
            [MarshalAs(UnmanagedType.LPWStr)] string toolTip);

        [PreserveSig]
        int Show(
            [MarshalAs(UnmanagedType.Interface)]
            IQueryContinue continuation,
            uint pollInterval,
            [MarshalAs(UnmanagedType.Interface)]
            IUserNotificationCallback callback);

        [PreserveSig]
        int PlaySound(
            [MarshalAs(UnmanagedType.LPWStr)] string? sound);
    }
}
