using System.Net.Http.Json;
using VPNxMAUI01x02.Host;
using VPNxMAUI01x02.Models;
using VPNxMAUI01x02.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VPNxMAUI01x02.Tests;

/// <summary>
/// The app started as the stand-in host starts it (MauiProgram.CreateMauiApp), against an
/// in-process API stand-in; one data folder for the test run, emptied for each new phone.
/// </summary>
sealed class Phone
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), $"vpnx-tests-{Environment.ProcessId}");

    public required ApiServer Server { get; init; }
    public required AppHost Host { get; init; }
    public string Url => Server.App.Urls.First();
    public string Screen => Host.Render();

    public static async Task<Phone> StartAsync(string? version = null)
    {
        // FileLogger is process-wide and initialized once, so its folder stays.
        Directory.CreateDirectory(DataDir);
        foreach (var file in Directory.GetFiles(DataDir))
            File.Delete(file);
        foreach (var dir in Directory.GetDirectories(DataDir).Where(d => Path.GetFileName(d) != "external"))
            Directory.Delete(dir, true);
        var server = new ApiServer(["--urls", "http://127.0.0.1:0", .. version == null ? Array.Empty<string>() : ["--app-version", version]]);
        await server.App.StartAsync();
        return Boot(server, server.App.Urls.First());
    }

    /// <summary>The app started again on the same phone and server.</summary>
    public Phone Restart() => Boot(Server, Url);

    public static Phone Boot(ApiServer server, string url)
    {
        Environment.SetEnvironmentVariable("VPN_API_URL", url);
        var host = AppHost.Start(DataDir);
        host.Settle();
        return new Phone { Server = server, Host = host };
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public string Tap(string target)
    {
        Assert.Null(Host.Tap(target));
        Host.Settle();
        return Screen;
    }

    public string Back()
    {
        Host.Do("back");
        Host.Settle();
        return Screen;
    }

    public Phone Type(string target, string text)
    {
        Assert.Null(Host.Type(target, text));
        return this;
    }

    public string LogIn(string username, string password = "secret1") =>
        Type("UsernameEntry", username).Type("PasswordEntry", password).Tap("LoginBtn");

    /// <summary>A new phone, signed in through the login page as a new user.</summary>
    public static async Task<Phone> SignedInAsync(string username, bool paid = false)
    {
        var phone = await StartAsync();
        await phone.SignUpAsync(username, paid);
        phone.LogIn(username);
        return phone;
    }

    /// <summary>Signs in a new paid user and connects, allowing the VPN when asked.</summary>
    public static async Task<Phone> ConnectedAsync(string username)
    {
        var phone = await SignedInAsync(username, paid: true);
        if (phone.Tap("开启 闪连").Contains("需要 VPN 权限"))
            phone.Tap("确定");
        Assert.Contains("已连接 · 点击断开", phone.Tap("开启 闪连"));
        return phone;
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    /// <summary>An account made on the server, and paid for by the test's own call when asked.</summary>
    public async Task SignUpAsync(string username, bool paid = false)
    {
        using var http = new HttpClient { BaseAddress = new Uri(Url) };
        var reply = await http.PostAsJsonAsync("/api/auth/register", new { username, password = "secret1" });
        var token = (await reply.Content.ReadFromJsonAsync<ApiResponse<string>>())!.Data!;
        if (!paid) return;
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        reply = await http.PostAsync("/api/pay/create", new FormUrlEncodedContent([new("packageId", "p-month")]));
        Server.MarkPaid((await reply.Content.ReadFromJsonAsync<ApiResponse<string>>())!.Data!);
    }
}
