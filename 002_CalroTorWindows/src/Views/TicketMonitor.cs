/*
 * Keeps the signed-in account's support tickets: it loads the list for the configured client and
 * session, tracks which tickets changed since they were last read, and raises NewReply when a
 * refresh finds a known ticket updated since the previous refresh. A new scope drops all of it.
 */
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed class TicketMonitor : IDisposable
{
    private readonly Dictionary<int, DateTimeOffset?> seen = [], read = [];
    private PanelClient? client;
    private AccountSession? session;
    private CancellationTokenSource scope = new();
    private Task running = Task.CompletedTask;

    public event Action? Changed;
    public event Action<PanelSupportTicket>? NewReply;

    public SupportTicketLoadState State { get; private set; }
    public IReadOnlyList<PanelSupportTicket> Tickets { get; private set; } = [];
    public bool IsRefreshing { get; private set; }
    public bool LastRefreshFailed { get; private set; }

    /// <summary>A different client or session cancels the running refresh and clears every ticket.</summary>
    public void Configure(PanelClient? activeClient, AccountSession? activeSession)
    {
        if (client == activeClient && session == activeSession) return;
        scope.Cancel();
        scope.Dispose();
        scope = new();
        (client, session) = (activeClient, activeSession);
        seen.Clear();
        read.Clear();
        Tickets = [];
        IsRefreshing = LastRefreshFailed = false;
        State = SupportTicketLoadState.Idle;
        Changed?.Invoke();
    }

    public Task RefreshAsync() => IsRefreshing ? running : running = LoadAsync();

    public Task RefreshAfterChangeAsync() => running = LoadAsync();

    private async Task LoadAsync()
    {
        if (client is not { } activeClient || session is not { } activeSession)
        {
            State = SupportTicketLoadState.Expired;
            Changed?.Invoke();
            return;
        }
        var token = scope.Token;
        IsRefreshing = true;
        if (State != SupportTicketLoadState.Loaded) State = SupportTicketLoadState.Loading;
        Changed?.Invoke();
        try
        {
            var tickets = await activeClient.SupportTicketsAsync(activeSession, token);
            if (token.IsCancellationRequested) return;
            foreach (var ticket in tickets)
            {
                bool known = seen.TryGetValue(ticket.Id, out var previous);
                seen[ticket.Id] = ticket.UpdatedAt;
                read.TryAdd(ticket.Id, ticket.UpdatedAt);
                if (known && ticket.UpdatedAt > previous) NewReply?.Invoke(ticket);
            }
            Tickets = tickets;
            State = SupportTicketLoadState.Loaded;
            LastRefreshFailed = false;
        }
        catch (PanelException error) when (error.Kind == PanelErrorKind.Authentication && !token.IsCancellationRequested)
        {
            State = SupportTicketLoadState.Expired;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            LastRefreshFailed = true;
            if (State != SupportTicketLoadState.Loaded) State = SupportTicketLoadState.Failed;
        }
        finally
        {
            if (!token.IsCancellationRequested)
            {
                IsRefreshing = false;
                Changed?.Invoke();
            }
        }
    }

    /// <summary>Records the ticket as read up to its latest update, for the scope it was read in.</summary>
    public void MarkRead(PanelSupportTicketDetail detail, PanelClient activeClient, AccountSession activeSession)
    {
        if (activeClient != client || activeSession != session) return;
        read[detail.Ticket.Id] = detail.Ticket.UpdatedAt;
        Changed?.Invoke();
    }

    public bool IsUnread(int id) => seen.TryGetValue(id, out var updated) && read.TryGetValue(id, out var last) && updated > last;

    public Task FlushAsync() => running.ContinueWith(_ => { }, TaskScheduler.Default);

    public void Dispose() => scope.Cancel();
}
