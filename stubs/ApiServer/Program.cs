// Stand-in for the service's HTTP API: accounts, tokens, VPN slots, packages and orders in memory.
// It is a sign-in and billing service, so it is plain; orders stay unpaid unless a test marks one paid.
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;

namespace VPNxMAUI01x02.Stubs;

public record User(string Id, string Username)
{
    public string Password { get; set; } = "";
    public string? ResetCode { get; set; }
    public string? PackageName { get; set; }
    public DateTime? ExpireTime { get; set; }
}

public record Vps(string Id, string NodeName, string Country, string Endpoint);
public record Slot(string SlotId, User Owner, Vps Vps) { public int Heartbeats { get; set; } }
public record Package(string Id, string PackageName, string PackageType, string PackageDescription, string PackagePrice, int Days);
public record Order(string OrderSn, User Buyer, Package Package) { public bool Paid { get; set; } }

public class ApiServer
{
    readonly ConcurrentDictionary<string, User> _users = new();

    /// <summary>Signed-in sessions by bearer token.</summary>
    public ConcurrentDictionary<string, User> Tokens { get; } = new();

    public string Version { get; }
    public WebApplication App { get; }
    public ConcurrentDictionary<string, Slot> Slots { get; } = new();
    public ConcurrentDictionary<string, Order> Orders { get; } = new();
    public List<Package> Packages { get; } =
    [
        new("p-month", "月度会员", "月付", "30天不限流量，全部地区", "19.90", 30),
        new("p-year", "年度会员", "年付", "365天不限流量，全部地区", "168.00", 365),
    ];
    public List<Vps> Regions { get; } =
    [
        new("vps-jp", "东京", "日本", "203.0.113.10"),
        new("vps-sg", "新加坡", "新加坡", "203.0.113.20"),
        new("vps-us", "洛杉矶", "美国", "203.0.113.30"),
    ];

    public static Task Main(string[] args) => new ApiServer(args).App.RunAsync();

    /// <param name="args">ASP.NET Core's own (--urls) and --app-version, the version announced.</param>
    public ApiServer(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        Version = builder.Configuration["app-version"] ?? typeof(ApiServer).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "AppVersion").Value!;
        App = builder.Build();
        Map(App);
    }

    public User? FindUser(string username) => _users.GetValueOrDefault(username);

    /// <summary>Billing's confirmation: only a test calls it. The buyer's subscription starts or grows.</summary>
    public void MarkPaid(string orderSn)
    {
        var order = Orders[orderSn];
        order.Paid = true;
        var user = order.Buyer;
        var from = user.ExpireTime > DateTime.Now ? user.ExpireTime.Value : DateTime.Now;
        user.PackageName = order.Package.PackageName;
        user.ExpireTime = from.AddDays(order.Package.Days);
    }

    static IResult Ok(object? data = null) => Results.Json(new { code = 200, msg = "success", data });
    static IResult Fail(int code, string msg) => Results.Json(new { code, msg });

    User? Caller(HttpContext http)
    {
        var auth = http.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") ? Tokens.GetValueOrDefault(auth[7..]) : null;
    }

    string NewToken(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        Tokens[token] = user;
        return token;
    }

    static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public record Credentials(string? Username, string? Password);
    public record ForgotRequest(string? Email);
    public record ResetRequest(string? Email, string? Code, string? NewPassword);
    public record SlotRequest(string? SlotId);

    void Map(WebApplication app)
    {
        app.MapGet("/api/app/version", () => Ok(new { version = Version, downloadUrl = "https://api.example/download/app.apk" }));

        app.MapPost("/api/auth/register", (Credentials c) =>
        {
            if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrEmpty(c.Password))
                return Fail(400, "用户名和密码不能为空");
            var user = new User(Guid.NewGuid().ToString("N"), c.Username) { Password = c.Password };
            return _users.TryAdd(c.Username, user) ? Ok(NewToken(user)) : Fail(409, "用户名已存在");
        });

        app.MapPost("/api/auth/login", (Credentials c) =>
            _users.TryGetValue(c.Username ?? "", out var user) && user.Password == c.Password
                ? Ok(NewToken(user))
                : Fail(401, "用户名或密码错误"));

        app.MapPost("/api/auth/forgot-password", (ForgotRequest r) =>
        {
            if (!_users.TryGetValue(r.Email ?? "", out var user))
                return Fail(404, "账号不存在");
            user.ResetCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            Console.WriteLine($"[邮件] 发给 {user.Username} 的验证码：{user.ResetCode}");
            return Ok();
        });

        app.MapPost("/api/auth/reset-password", (ResetRequest r) =>
        {
            if (!_users.TryGetValue(r.Email ?? "", out var user) || user.ResetCode == null || user.ResetCode != r.Code)
                return Fail(400, "验证码错误");
            if (string.IsNullOrEmpty(r.NewPassword))
                return Fail(400, "新密码不能为空");
            user.Password = r.NewPassword;
            user.ResetCode = null;
            return Ok();
        });

        app.MapGet("/api/user/profile", (HttpContext http) =>
            Caller(http) is { } user ? Ok(new { id = user.Id, username = user.Username }) : Results.Unauthorized());

        app.MapGet("/api/user/subscription", (HttpContext http) =>
            Caller(http) is not { } user ? Results.Unauthorized()
            : Ok(user.ExpireTime == null ? null : new { packageName = user.PackageName, expireTime = user.ExpireTime }));

        app.MapGet("/api/nodes/available", (HttpContext http) =>
            Caller(http) == null ? Results.Unauthorized()
            : Ok(Regions.Select(v => new { id = v.Id, nodeName = v.NodeName, country = v.Country })));

        app.MapGet("/api/nodes", (HttpContext http, string? vpsServerId) =>
        {
            if (Caller(http) is not { } user) return Results.Unauthorized();
            if (!(user.ExpireTime > DateTime.Now)) return Fail(403, "请先购买套餐");
            var vps = vpsServerId == null ? Regions[0] : Regions.FirstOrDefault(v => v.Id == vpsServerId);
            if (vps == null) return Fail(404, "节点不存在");
            var slot = new Slot(Guid.NewGuid().ToString("N"), user, vps);
            Slots[slot.SlotId] = slot;
            return Ok(new[]
            {
                new
                {
                    slotId = slot.SlotId, nodeName = vps.NodeName, privateKey = NewKey(), publicKey = NewKey(),
                    endpoint = vps.Endpoint, endpointPort = 51820, address = $"10.8.{Slots.Count % 250}.2/32",
                    dns = "1.1.1.1", allowedIPs = "0.0.0.0/0",
                },
            });
        });

        app.MapPost("/api/nodes/heartbeat", (HttpContext http, SlotRequest r) =>
        {
            if (Caller(http) is not { } user) return Results.Unauthorized();
            if (!Slots.TryGetValue(r.SlotId ?? "", out var slot) || slot.Owner != user) return Results.NotFound();
            slot.Heartbeats++;
            return Results.Ok();
        });

        app.MapPost("/api/nodes/release", (HttpContext http, SlotRequest r) =>
        {
            if (Caller(http) is not { } user) return Results.Unauthorized();
            return Slots.TryGetValue(r.SlotId ?? "", out var slot) && slot.Owner == user && Slots.TryRemove(slot.SlotId, out _)
                ? Results.Ok() : Results.NotFound();
        });

        app.MapGet("/api/packages", () => Ok(Packages.Select(p => new
        {
            id = p.Id, packageName = p.PackageName, packageType = p.PackageType,
            packageDescription = p.PackageDescription, packagePrice = p.PackagePrice,
        })));

        app.MapPost("/api/pay/create", async (HttpContext http) =>
        {
            if (Caller(http) is not { } user) return Results.Unauthorized();
            var form = await http.Request.ReadFormAsync();
            var package = Packages.FirstOrDefault(p => p.Id == form["packageId"]);
            if (package == null) return Fail(404, "套餐不存在");
            var order = new Order($"{DateTime.Now:yyyyMMddHHmmss}{RandomNumberGenerator.GetInt32(10000):D4}", user, package);
            Orders[order.OrderSn] = order;
            return Ok(order.OrderSn);
        });
    }
}
