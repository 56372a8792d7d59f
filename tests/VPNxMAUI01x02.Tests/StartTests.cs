/*
 * Covers what the app does as it starts and how the process-wide FileLogger behaves. With no
 * version given, the server reports the same version as the app and the login page shows; any
 * other version raises an update alert whose button opens one URL and quits the app. The log test
 * resets FileLogger's private static fields by reflection so Init runs as in a new process, then
 * checks old-file cleanup and appending to today's file.
 */
using VPNxMAUI01x02.Services;
using Xunit;

namespace VPNxMAUI01x02.Tests;

public class StartTests
{
    [Fact]
    public async Task SameVersionAndNoToken_ShowsLoginPage()
    {
        var phone = await Phone.StartAsync();

        Assert.Contains("LoginPage", phone.Screen);
        // The entry's name appearing in the render shows the username field is on screen.
        Assert.Contains("#UsernameEntry", phone.Screen);
        Assert.False(phone.Host.HasQuit);
    }

    [Fact]
    public async Task OtherVersion_AlertsOpensDownloadAndQuits()
    {
        var phone = await Phone.StartAsync(version: "9.9.9");
        Assert.Contains("发现新版本", phone.Screen);

        phone.Tap("立即更新");

        // Exactly one URL is opened by the update button before the app quits.
        Assert.Equal(["https://api.example/download/app.apk"], phone.Host.OpenedUrls);
        Assert.True(phone.Host.HasQuit);
    }

    [Fact]
    public async Task Log_InitRemovesOldFiles_WriteAppendsToToday()
    {
        // The phone is started only so the data folder and app environment exist; it is not used
        // afterwards.
        await Phone.StartAsync();
        var dir = Path.Combine(Phone.DataDir, "external", "logs");
        Directory.CreateDirectory(dir);
        var old = Path.Combine(dir, "vpn-2020-01-01.log");
        var recent = Path.Combine(dir, "vpn-recent.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        // Ages of eight and six days fall on either side of Init's cleanup cutoff: only the older
        // file must go.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));
        // A new process: FileLogger starts uninitialized.
        foreach (var (field, value) in new (string, object?)[] { ("_initialized", false), ("_writer", null), ("_currentDate", null) })
            typeof(FileLogger).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, value);

        FileLogger.Init();
        FileLogger.Write("Test", "第一行");
        FileLogger.Write("Test", "第二行", LogLevel.Warn);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        var lines = File.ReadAllLines(Path.Combine(dir, $"vpn-{DateTime.Now:yyyy-MM-dd}.log"));
        // The two writes are checked as the last two lines, since the app run above may already
        // have written to today's file; Info is the default level.
        Assert.EndsWith("[INFO] [Test] 第一行", lines[^2]);
        Assert.EndsWith("[WARN] [Test] 第二行", lines[^1]);
    }
}
