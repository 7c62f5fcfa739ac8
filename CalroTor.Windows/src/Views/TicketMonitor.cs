/*
 * Keeps the signed-in account's support ticket list and polls it in the background, so the
 * navigation can show unread replies and a desktop notice can be raised for a new one. Refreshes
 * are single-flight. Read markers live in memory only and are dropped when the account changes:
 * a ticket is unread while support has answered it and it was updated after it was last opened.
 * Everything runs on the thread that calls Configure and the refresh methods (the UI thread).
 */
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed class TicketMonitor : IDisposable
{
    static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(2);

    /// <summary>Ticket id to the ticket's UpdatedAt when it was last opened.</summary>
    readonly Dictionary<int, DateTimeOffset?> read = [];
    /// <summary>Ticket id to UpdatedAt as of the previous refresh, to spot new replies.</summary>
    readonly Dictionary<int, DateTimeOffset?> known = [];
    PanelClient? client;
    AccountSession? session;
    CancellationTokenSource? scope;
    /// <summary>Bumped by Configure, so a refresh started for an older account changes nothing.</summary>
    int generation;
    Task? running;
    Task? polling;
    bool disposed;

    /// <summary>Raised after any change of state, tickets or read markers.</summary>
    public event Action? Changed;
    /// <summary>Raised by a refresh for each ticket with a support reply that arrived since the previous refresh.</summary>
    public event Action<PanelSupportTicket>? NewReply;

    public SupportTicketLoadState State { get; private set; }
    /// <summary>A new list on every successful refresh.</summary>
    public IReadOnlyList<PanelSupportTicket> Tickets { get; private set; } = [];
    public bool IsRefreshing => running is not null;
    /// <summary>True when tickets were loaded before but the latest refresh failed.</summary>
    public bool LastRefreshFailed { get; private set; }

    /// <summary>
    /// A different client or session clears everything and, when both are present, starts polling.
    /// The same pair again does nothing.
    /// </summary>
    public void Configure(PanelClient? client, AccountSession? session)
    {
        if (disposed || client == this.client && session == this.session) return;
        scope?.Cancel();
        generation++;
        (this.client, this.session) = (client, session);
        running = null;
        State = SupportTicketLoadState.Idle;
        Tickets = [];
        LastRefreshFailed = false;
        read.Clear();
        known.Clear();
        scope = new CancellationTokenSource();
        polling = client is not null && session is not null ? PollAsync(scope.Token) : null;
        Changed?.Invoke();
    }

    async Task PollAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await RefreshAsync();
                await Task.Delay(PollInterval, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Joins a running refresh or starts one. The task never faults.</summary>
    public Task RefreshAsync()
    {
        if (disposed || client is null || session is null) return Task.CompletedTask;
        return running ??= RunAsync(client, session, scope!.Token, generation);
    }

    /// <summary>
    /// After a ticket was submitted, replied to or closed: a refresh that was already running may
    /// miss the change, so it is awaited and a new one is made.
    /// </summary>
    public async Task RefreshAfterChangeAsync()
    {
        if (running is { } previous) await previous;
        await RefreshAsync();
    }

    async Task RunAsync(PanelClient client, AccountSession session, CancellationToken token, int started)
    {
        // Lets RefreshAsync store this task in running before the finally below can clear it.
        await Task.Yield();
        if (State == SupportTicketLoadState.Idle) State = SupportTicketLoadState.Loading;
        Changed?.Invoke();
        List<PanelSupportTicket> replies = [];
        try
        {
            var tickets = await client.SupportTicketsAsync(session, token);
            if (started != generation) return;
            // The first load of an account only sets the baseline; it raises no notices.
            bool baseline = State != SupportTicketLoadState.Loaded;
            foreach (var ticket in tickets)
                if (!baseline && IsUnread(ticket) && (!known.TryGetValue(ticket.Id, out var before) || before != ticket.UpdatedAt))
                    replies.Add(ticket);
            known.Clear();
            foreach (var ticket in tickets) known[ticket.Id] = ticket.UpdatedAt;
            Tickets = tickets;
            State = SupportTicketLoadState.Loaded;
            LastRefreshFailed = false;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (PanelException exception) when (exception.Kind == PanelErrorKind.Unauthorized)
        {
            if (started == generation) State = SupportTicketLoadState.Expired;
        }
        catch (Exception)
        {
            if (started != generation) return;
            if (State == SupportTicketLoadState.Loaded) LastRefreshFailed = true;
            else State = SupportTicketLoadState.Failed;
        }
        finally
        {
            if (started == generation)
            {
                running = null;
                Changed?.Invoke();
                foreach (var ticket in replies) NewReply?.Invoke(ticket);
            }
        }
    }

    /// <summary>Records that the ticket was seen as of this detail, unless the account has changed since.</summary>
    public void MarkRead(PanelSupportTicketDetail detail, PanelClient client, AccountSession session)
    {
        if (disposed || client != this.client || session != this.session) return;
        read[detail.Ticket.Id] = detail.Ticket.UpdatedAt;
        Changed?.Invoke();
    }

    public bool IsUnread(int id) => Tickets.FirstOrDefault(ticket => ticket.Id == id) is { } ticket && IsUnread(ticket);

    bool IsUnread(PanelSupportTicket ticket) =>
        ticket.Status == PanelSupportTicketStatus.Answered
        && (!read.TryGetValue(ticket.Id, out var seen) || ticket.UpdatedAt > seen);

    /// <summary>Stops polling and any running refresh; FlushAsync then waits for them to end.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        scope?.Cancel();
    }

    public async Task FlushAsync()
    {
        if (running is { } refresh) await refresh;
        if (polling is { } poll) await poll;
    }
}
