// Stand-in for the panel web service, for tests and runs on this machine; not the real panel.
// It serves over HTTPS on 127.0.0.1 (PANEL_PORT, default 8443, certificate from PANEL_CERT and
// PANEL_KEY) the remote configuration and every call PanelClient makes, from in-memory state:
// registration settings (which it enforces), accounts, e-mail codes (printed to the console),
// sessions, nodes (PANEL_NODES, "name=host:port" comma-separated), the subscription built from
// them, traffic, announcements, a release file with its SHA-256, plans, payment methods with their
// fees, orders, invites, commission and tickets. It never marks an order paid.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Json;

var port = int.Parse(Environment.GetEnvironmentVariable("PANEL_PORT") ?? "8443");
var origin = $"https://127.0.0.1:{port}";
var certificate = X509Certificate2.CreateFromPemFile(Environment.GetEnvironmentVariable("PANEL_CERT") ?? "cert.pem",
    Environment.GetEnvironmentVariable("PANEL_KEY") ?? "key.pem");
var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.AllowSynchronousIO = true;
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
});
builder.Services.Configure<JsonOptions>(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var state = new Panel();
var nodes = (Environment.GetEnvironmentVariable("PANEL_NODES") ?? "Tokyo 01=127.0.0.1:9,Hong Kong 02=127.0.0.1:10").Split(',')
    .Select(entry => entry.Split('=', ':')).Select(part => (Name: part[0], Host: part[1], Port: int.Parse(part[2]))).ToArray();
var installer = Encoding.UTF8.GetBytes("stand-in installer for CalroTor 1.2.0");
object Release() => new { version = "1.2.0", url = origin + "/download/CalroTor-Setup-1.2.0.exe", sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)), size = installer.Length };

IResult Ok(object? data) => Results.Json(new { data });
IResult Fail(string message, int status = 400, string? error = null) => Results.Json(new { error, message }, statusCode: status);
Account? Signed(HttpRequest request) => request.Headers.Authorization.ToString() is { Length: > 7 } header && state.Sessions.TryGetValue(header[7..], out var account) ? account : null;
IResult Session(Account account) { var token = Guid.NewGuid().ToString("N"); state.Sessions[token] = account; return Ok(new { token, email = account.Email }); }
bool CodeMatches(string email, string? code) => code is not null && state.Codes.TryGetValue(email, out var sent) && sent == code;
RouteHandlerBuilder User(string path, Func<Account, HttpRequest, IResult> handle, bool post = false)
{
    Delegate run = (HttpRequest request) => Signed(request) is { } account ? handle(account, request) : Fail("登录已过期 / Session expired", 401, "Unauthorized");
    return post ? app.MapPost("/api/v1/" + path, run) : app.MapGet("/api/v1/" + path, run);
}
JsonElement Body(HttpRequest request) => JsonDocument.Parse(request.BodyReader.AsStream()).RootElement;
string? Text(JsonElement body, string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

app.MapGet("/config.json", () => Results.Json(new { panelUrl = origin, websiteUrl = origin, gatewaySiteKey = "stand-in", windowsUpdate = Release() }));
app.MapGet("/download/CalroTor-Setup-1.2.0.exe", () => Results.Bytes(installer, "application/octet-stream"));
app.MapGet("/", () => Results.Text("stand-in panel website"));

app.MapPost("/api/v1/passport/email-code", (Credentials body) =>
{
    var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    state.Codes[body.Email] = code;
    Console.WriteLine($"e-mail code for {body.Email}: {code}");
    return Ok(true);
});
app.MapGet("/api/v1/passport/registration", () => Ok(state.Registration));
app.MapPost("/api/v1/passport/register", (Credentials body) =>
{
    if (state.Registration.RequiresEmailCode && !CodeMatches(body.Email, body.EmailCode)) return Fail("邮箱验证码有误 / The e-mail code is wrong.");
    if (string.IsNullOrEmpty(body.InviteCode) ? state.Registration.RequiresInviteCode
        : !state.Accounts.Values.Any(account => account.InviteCodes.Any(code => code.Code == body.InviteCode)))
        return Fail("邀请码无效 / The invite code is not valid.");
    var account = new Account(body.Email, body.Password ?? "");
    if (!state.Accounts.TryAdd(body.Email, account)) return Fail("邮箱已被注册 / This e-mail is already registered.");
    state.Codes.TryRemove(body.Email, out _);
    return Session(account);
});
app.MapPost("/api/v1/passport/login", (Credentials body) => state.Accounts.TryGetValue(body.Email, out var account) && account.Password == body.Password
    ? Session(account) : Fail("邮箱或密码错误 / Incorrect e-mail or password."));
app.MapPost("/api/v1/passport/reset", (Credentials body) =>
{
    if (!CodeMatches(body.Email, body.EmailCode) || !state.Accounts.TryGetValue(body.Email, out var account)) return Fail("邮箱验证码有误 / The e-mail code is wrong.");
    account.Password = body.Password ?? "";
    return Ok(true);
});

User("user/info", (account, _) => Ok(new { email = account.Email }));
User("user/nodes", (_, _) => Ok(nodes.Select(node => new { name = node.Name, tags = new[] { node.Name.Split(' ')[0] } })));
User("user/subscription", (account, request) => Ok(new
{
    planId = account.PlanId, planName = account.PlanId is null ? null : "Standard", trafficLimitBytes = account.PlanId is null ? 0 : 100L << 30,
    expirationDate = DateTimeOffset.UtcNow.AddDays(30), quota = new { limitBytes = 100L << 30, usedBytes = account.UsedBytes, remainingBytes = (100L << 30) - account.UsedBytes },
    subscribeUrl = $"{origin}/api/v1/client/subscribe?token={request.Headers.Authorization.ToString()[7..]}",
}));
app.MapGet("/api/v1/client/subscribe", (string token) => !state.Sessions.ContainsKey(token) ? Fail("", 403)
    : Results.Text("proxies:\n" + string.Concat(nodes.Select(node => $"  - {{ name: \"{node.Name}\", type: ss, server: {node.Host}, port: {node.Port}, cipher: aes-128-gcm, password: p }}\n")), "text/yaml"));
User("user/traffic", (account, _) => Ok(new { limitBytes = 100L << 30, usedBytes = account.UsedBytes, remainingBytes = (100L << 30) - account.UsedBytes }));
User("user/traffic-log", (account, _) => Ok(new[] { new { recordedAt = DateTimeOffset.UtcNow.Date, uploadedBytes = account.UsedBytes / 4, downloadedBytes = account.UsedBytes - account.UsedBytes / 4, countedBytes = account.UsedBytes } }));
User("user/quick-login", (_, _) => Ok($"{origin}/?ticket={Guid.NewGuid():N}"), true);
User("user/notices", (_, request) =>
{
    var page = int.Parse(request.Query["page"].ToString() is { Length: > 0 } text ? text : "1");
    var notices = state.Notices.Skip((page - 1) * 10).Take(10).ToArray();
    return Ok(new { announcements = notices, hasMore = state.Notices.Count > page * 10 });
});
app.MapGet("/api/v1/client/windows-release", () => Ok(Release()));

User("shop/plans", (_, _) => Ok(state.Plans));
User("shop/payment-methods", (_, _) => Ok(state.PaymentMethods));
User("shop/orders", (account, request) =>
{
    var body = Body(request);
    var plan = state.Plans.FirstOrDefault(plan => plan.Id == body.GetProperty("planId").GetInt32());
    var period = Text(body, "period");
    if (plan is null || period is null || !plan.Prices.TryGetValue(period, out var price)) return Fail("该套餐周期不可购买 / This plan period can't be bought.");
    var order = new Order($"{DateTime.UtcNow:yyyyMMdd}{Interlocked.Increment(ref state.NextId):D6}", "Pending", plan.Name, period, price, 0, DateTimeOffset.UtcNow);
    account.Orders.Add(order);
    return Ok(order.OrderNumber);
}, true);
User("shop/orders", (account, _) => Ok(account.Orders));
app.MapGet("/api/v1/shop/orders/{number}", (string number, HttpRequest request) => Signed(request) is not { } account ? Fail("", 401, "Unauthorized")
    : account.Orders.FirstOrDefault(order => order.OrderNumber == number) is { } order ? Ok(order) : Fail("订单不存在 / No such order.", 404));
app.MapPost("/api/v1/shop/orders/{number}/cancel", (string number, HttpRequest request) =>
{
    if (Signed(request) is not { } account) return Fail("", 401, "Unauthorized");
    var index = account.Orders.FindIndex(order => order.OrderNumber == number && order.Status == "Pending");
    if (index < 0) return Fail("订单无法取消 / This order can't be cancelled.");
    account.Orders[index] = account.Orders[index] with { Status = "Canceled" };
    return Ok(true);
});
// Payment is a billing service that this stand-in does not run: checkout only points at a payment
// page, and the order stays pending.
User("shop/checkout", (account, request) => Text(Body(request), "orderNumber") is var number && account.Orders.Any(order => order.OrderNumber == number && order.Status == "Pending")
    ? Ok(new { kind = "External", url = origin + "/pay" }) : Fail("订单无法支付 / This order can't be paid."), true);

User("invite", (account, _) => Ok(new
{
    statistics = new { invitedCount = 0, commissionRatePercent = 10m, pendingCommissionCents = 0m, availableCommissionCents = account.CommissionCents },
    codes = account.InviteCodes.Select(code => new { code = code.Code, shareUrl = $"{origin}/#/register?code={code.Code}", createdAt = code.CreatedAt }),
}));
User("invite/codes", (account, _) =>
{
    account.InviteCodes.Add((Convert.ToHexString(RandomNumberGenerator.GetBytes(4)), DateTimeOffset.UtcNow));
    return Ok(true);
}, true);
User("invite/commission", (_, _) => Ok(new { currencyCode = "CNY", withdrawalsClosed = false, withdrawalMethods = new[] { "Alipay" } }));
User("invite/commission/records", (_, _) => Ok(new { records = Array.Empty<object>(), hasMore = false }));
User("invite/commission/transfer", (account, request) =>
{
    var cents = Body(request).GetProperty("cents").GetInt64();
    if (cents <= 0 || cents > account.CommissionCents) return Fail("划转金额超过可用佣金 / The amount is more than the available commission.");
    account.CommissionCents -= cents;
    account.BalanceCents += cents;
    return Ok(true);
}, true);
User("invite/commission/withdraw", (account, request) => Text(Body(request), "account") is { Length: > 0 } && account.CommissionCents > 0
    ? Ok(true) : Fail("没有可提现的佣金 / There is no commission to withdraw."), true);

User("tickets", (account, _) => Ok(account.Tickets.Select(ticket => ticket.Summary)));
User("tickets", (account, request) =>
{
    var body = Body(request);
    var subject = Text(body, "subject")?.Trim();
    var message = Text(body, "message")?.Trim();
    if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(message)) return Fail("工单主题和内容不能为空 / The ticket needs a subject and a message.");
    var ticket = new Ticket(Interlocked.Increment(ref state.NextId), subject);
    ticket.Messages.Add(new Message(ticket.Messages.Count + 1, message, true, DateTimeOffset.UtcNow));
    account.Tickets.Add(ticket);
    return Ok(ticket.Id);
}, true);
app.MapGet("/api/v1/tickets/{id:int}", (int id, HttpRequest request) => Signed(request)?.Tickets.FirstOrDefault(ticket => ticket.Id == id) is { } ticket
    ? Ok(new { ticket = ticket.Summary, messages = ticket.Messages, canReply = ticket.Status != "Closed", canClose = ticket.Status != "Closed" })
    : Fail("工单不存在 / No such ticket.", 404));
app.MapPost("/api/v1/tickets/{id:int}/{action}", (int id, string action, HttpRequest request) =>
{
    if (Signed(request)?.Tickets.FirstOrDefault(ticket => ticket.Id == id) is not { } ticket) return Fail("工单不存在 / No such ticket.", 404);
    if (ticket.Status == "Closed") return Fail("工单已关闭 / The ticket is closed.");
    if (action == "close") ticket.Status = "Closed";
    else if (Text(Body(request), "message")?.Trim() is { Length: > 0 } text) ticket.Messages.Add(new Message(ticket.Messages.Count + 1, text, true, DateTimeOffset.UtcNow));
    else return Fail("回复内容不能为空 / The reply is empty.");
    ticket.UpdatedAt = DateTimeOffset.UtcNow;
    return Ok(true);
});

Console.WriteLine($"panel stand-in listening on {origin}");
app.Run();

record Credentials(string Email, string? Password, string? EmailCode, string? InviteCode);
record RegistrationSettings(bool RequiresEmailCode, bool RequiresInviteCode, bool RequiresCaptcha);
record Order(string OrderNumber, string Status, string PlanName, string Period, decimal AmountDue, decimal BalanceApplied, DateTimeOffset CreatedAt);
record PaymentMethod(int Id, string Name, decimal FixedFeeCents, decimal FeePercent);
record Plan(int Id, string Name, string Content, long TransferGb, Dictionary<string, decimal> Prices);
record Message(int Id, string Text, bool IsFromCurrentUser, DateTimeOffset CreatedAt);

sealed class Account(string email, string password)
{
    public string Email { get; } = email;
    public string Password { get; set; } = password;
    public int? PlanId { get; set; } = 1;
    public long UsedBytes { get; set; } = 3L << 30;
    public decimal CommissionCents { get; set; } = 500;
    public decimal BalanceCents { get; set; }
    public List<Order> Orders { get; } = [];
    public List<(string Code, DateTimeOffset CreatedAt)> InviteCodes { get; } = [];
    public List<Ticket> Tickets { get; } = [];
}

sealed class Ticket(int id, string subject)
{
    public int Id { get; } = id;
    public string Status { get; set; } = "AwaitingSupport";
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<Message> Messages { get; } = [];
    public object Summary => new { id = Id, subject, status = Status, createdAt = CreatedAt, updatedAt = UpdatedAt };
}

sealed class Panel
{
    public int NextId;
    public ConcurrentDictionary<string, Account> Accounts { get; } = new();
    public ConcurrentDictionary<string, string> Codes { get; } = new();
    public ConcurrentDictionary<string, Account> Sessions { get; } = new();
    public RegistrationSettings Registration { get; } = new(RequiresEmailCode: true, RequiresInviteCode: false, RequiresCaptcha: false);
    public List<object> Notices { get; } = [new { id = 1, title = "Welcome", content = "The stand-in panel is running.", publishedAt = DateTimeOffset.UtcNow }];
    public List<PaymentMethod> PaymentMethods { get; } = [new(1, "Card", 0, 0), new(2, "Wallet", 30, 2.5m)];
    public List<Plan> Plans { get; } =
    [
        new(1, "Standard", "100 GB a month", 100, new() { ["Monthly"] = 1500, ["Yearly"] = 15000 }),
        new(2, "Premium", "300 GB a month", 300, new() { ["Monthly"] = 3000 }),
    ];
}
