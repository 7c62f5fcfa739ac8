/*
 * Exercises PanelClient against a running panel, with each test starting from a freshly registered
 * account. RegisterAsync loads the remote configuration from the panel origin, builds a client,
 * requests an e-mail code and recovers that code by scanning the console log file named by
 * PANEL_LOG. The tests then cover sign-in and session validation, profile download and the Windows
 * release hash check, orders and commission transfer, and the support ticket lifecycle. Addresses
 * built from new GUIDs keep each test's accounts apart from the others.
 */
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using Xunit;

// Runs against the panel stand-in (stubs/panel) that .ci/run starts; PANEL_LOG is its console log.
public class PanelTests
{
    /// <summary>
    /// PANEL_URL overrides the origin; without it the panel is expected on loopback port 8443 over
    /// HTTPS.
    /// </summary>
    private static readonly Uri Origin = new(Environment.GetEnvironmentVariable("PANEL_URL") ?? "https://127.0.0.1:8443");
    private static readonly ProductInfoHeaderValue[] UserAgent = [new("CalroTor", "1.0")];
    private static readonly CancellationToken None = CancellationToken.None;

    private static async Task<(PanelClient Client, AccountSession Session)> RegisterAsync()
    {
        // Each call gives the loader its own new temporary directory, so nothing written by one
        // registration is seen by the next.
        var loaded = await new RemoteConfigurationLoader(Directory.CreateTempSubdirectory().FullName)
            .LoadAsync([new Uri(Origin, "/config.json")], None);
        var client = loaded.Configuration.CreatePanelClient(UserAgent)!;
        var email = Guid.NewGuid().ToString("N") + "@example.test";
        await client.SendEmailCodeAsync(email, null, None);
        // A made-up code must be refused before the real one succeeds, showing that registration
        // checks the code instead of accepting any value.
        await Assert.ThrowsAsync<PanelException>(() => client.RegisterAsync(email, "secret", "000000", "", null, None));
        var session = await client.RegisterAsync(email, "secret", await EmailCodeAsync(email), "", null, None);
        return (client, session);
    }

    private static async Task<string> EmailCodeAsync(string email)
        => Regex.Match(await File.ReadAllTextAsync(Environment.GetEnvironmentVariable("PANEL_LOG")!), $"code for {email}: (\\d+)").Groups[1].Value;

    [Fact]
    public async Task RegisteredAccountSignsInAndItsSessionValidates()
    {
        var (client, registered) = await RegisterAsync();
        // The session's PanelUrl is expected to equal the client's gateway origin.
        Assert.Equal(client.GatewayOrigin, registered.PanelUrl);
        Assert.Equal(new PanelRegistrationRequirements(RequiresEmailCode: true, RequiresInviteCode: false, RequiresCaptcha: false),
            await client.RegistrationRequirementsAsync(None));
        var invited = Guid.NewGuid().ToString("N") + "@example.test";
        await client.SendEmailCodeAsync(invited, null, None);
        // The second address receives a genuine e-mail code, so the only reason left for refusal
        // is the unknown invite code.
        var unknownInvite = await Assert.ThrowsAsync<PanelException>(async () =>
            await client.RegisterAsync(invited, "secret", await EmailCodeAsync(invited), "NOT-A-CODE", null, None));
        Assert.Contains("invite code is not valid", unknownInvite.LocalizedMessage(true));
        var wrong = await Assert.ThrowsAsync<PanelException>(() => client.LoginAsync(registered.Email, "wrong", None));
        Assert.Contains("Incorrect e-mail or password", wrong.LocalizedMessage(true));
        var session = await client.LoginAsync(registered.Email, "secret", None);
        await client.ValidateSessionAsync(session, None);
        // Changing only the token through a record with-expression invalidates the session;
        // ValidateSessionAsync reports Authentication, while TrafficQuotaAsync throws
        // UnauthorizedAccessException instead of PanelException.
        var expired = await Assert.ThrowsAsync<PanelException>(() => client.ValidateSessionAsync(session with { Token = "gone" }, None));
        Assert.Equal(PanelErrorKind.Authentication, expired.Kind);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.TrafficQuotaAsync(session with { Token = "gone" }, None));
    }

    [Fact]
    public async Task ProfileLoadsAndParsesAndTheReleasePassesItsHashCheck()
    {
        var (client, session) = await RegisterAsync();
        var nodes = await client.NodesAsync(session, None);
        // With a plan filter that rejects every plan, ProxyProfileAsync returns null; with one
        // that accepts any plan having a PlanId, it returns bytes and the callback sets ticket.
        Assert.Null(await client.ProxyProfileAsync(session, null, _ => false, None));
        var ticket = false;
        var bytes = await client.ProxyProfileAsync(session, () => ticket = true, plan => plan.PlanId is not null, None);
        Assert.True(ticket);
        // The parsed profile's node names must match the panel's node list, in the same order.
        Assert.Equal(nodes.Select(node => node.Name), MihomoProfile.Parse(bytes!).Nodes.Select(node => node.Name));
        var release = await client.WindowsReleaseAsync(None, session);
        using var download = await WindowsUpdateDownloader.DownloadAsync(release!, null, None);
        // The installer's parent directory is a staging folder under the temp path, named with 32
        // lowercase hex characters, and the stored file is update.exe even though
        // InstallerFileName keeps the announced name.
        var stage = Path.GetFileName(Path.GetDirectoryName(download.InstallerPath))!;
        Assert.Matches(@"\ACalroTor-WindowsUpdate-[0-9a-f]{32}\z", stage);
        Assert.Equal(Path.Combine(Path.GetTempPath(), stage, "update.exe"), download.InstallerPath);
        Assert.Equal("CalroTor-Setup-1.2.0.exe", download.InstallerFileName);
        Assert.False(BrandConfiguration.IsValidInstallationId("CalroTor.Desktop"));
        // A hash that differs from the release's real one must make the download fail with
        // HashMismatch.
        var tampered = release! with { Sha256 = new string('0', 64) };
        var error = await Assert.ThrowsAsync<WindowsUpdateDownloadException>(() => WindowsUpdateDownloader.DownloadAsync(tampered, null, None));
        Assert.Equal(WindowsUpdateDownloadError.HashMismatch, error.Kind);
    }

    [Fact]
    public async Task CheckoutLeavesTheOrderUnpaidAndCommissionCannotOverdraw()
    {
        var (client, session) = await RegisterAsync();
        var plan = (await client.PlansAsync(session, None))[0];
        var number = await client.PlaceOrderAsync(plan.Id, PanelPeriod.Monthly, session, None);
        var second = await client.PlaceOrderAsync(plan.Id, PanelPeriod.Yearly, session, None);
        var methods = await client.PaymentMethodsAsync(session, None);
        // The second method charges a fixed fee of 30 cents plus 2.5 percent, and that method is
        // the one used for checkout.
        Assert.Equal([(0m, 0m), (30m, 2.5m)], methods.Select(method => (method.FixedFeeCents, method.FeePercent)));
        // Checkout through the external method must leave each order Pending, and both orders then
        // appear in PendingOrdersAsync in the order they were placed.
        foreach (var placed in new[] { number, second })
        {
            Assert.Equal(PanelCheckoutKind.External, (await client.CheckoutAsync(placed, methods[1], session, None)).Kind);
            Assert.Equal(PanelOrderStatus.Pending, (await client.OrderDetailsAsync(placed, session, None)).Status);
        }
        Assert.Equal([number, second], (await client.PendingOrdersAsync(session, None)).Select(order => order.OrderNumber));
        await client.CreateInviteCodeAsync(session, None);
        var overview = await client.InviteOverviewAsync(session, None);
        Assert.Single(overview.Codes);
        // Asking for one cent more than AvailableCommissionCents must be refused; the nullable's
        // Value throws InvalidOperationException if the panel reports no available amount.
        var refused = await Assert.ThrowsAsync<PanelException>(() =>
            client.TransferCommissionAsync((long)overview.Statistics.AvailableCommissionCents!.Value + 1, session, None));
        Assert.Contains("more than the available commission", refused.LocalizedMessage(true));
    }

    [Fact]
    public async Task TicketIsSubmittedRepliedReadAndClosed()
    {
        var (client, session) = await RegisterAsync();
        var empty = await Assert.ThrowsAsync<PanelException>(() =>
            client.SubmitSupportTicketAsync(PanelClient.TrimSupportTicketText("  "), "help", 0, session, None));
        Assert.Equal(PanelErrorKind.Validation, empty.Kind);
        await client.SubmitSupportTicketAsync("No traffic", "help", 0, session, None);
        var ticket = Assert.Single(await client.SupportTicketsAsync(session, None));
        await client.ReplyToSupportTicketAsync(ticket.Id, "still broken", session, None);
        var detail = await client.SupportTicketAsync(ticket.Id, session, None);
        // The ticket's opening message comes first, followed by the reply.
        Assert.Equal(["help", "still broken"], detail.Messages.Select(message => message.Text));
        await client.CloseSupportTicketAsync(ticket.Id, session, None);
        // After closing, the ticket itself must report Closed status.
        Assert.Equal(PanelSupportTicketStatus.Closed, (await client.SupportTicketAsync(ticket.Id, session, None)).Ticket.Status);
    }
}
