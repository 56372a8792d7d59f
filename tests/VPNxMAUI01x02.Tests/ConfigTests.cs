/*
 * Checks the configuration tab by adding, editing, deleting and selecting WireGuard configs
 * through the screen. Results are read back from WireGuardConfigStore, its JSON file, the proxy
 * service's status and today's log file. OnConfigsTabAsync stores the given configs before
 * switching to the tab, so the list shows them when it appears. Key makes a random key, and Config
 * builds a full config around a name and a private key.
 */
using System.Security.Cryptography;
using VPNxMAUI01x02.Models;
using VPNxMAUI01x02.Services;
using Xunit;

namespace VPNxMAUI01x02.Tests;

public class ConfigTests
{
    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters, the size of a WireGuard key.
    /// </summary>
    static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    static WireGuardConfig Config(string name, string privateKey) => new()
    {
        Name = name, PrivateKey = privateKey, PublicKey = Key(), Endpoint = "198.51.100.7", Address = "10.0.0.2/24", Dns = "1.1.1.1",
    };

    /// <summary>Signed in, on the configs tab, with <paramref name="configs"/> stored beforehand.</summary>
    static async Task<Phone> OnConfigsTabAsync(string username, params WireGuardConfig[] configs)
    {
        var phone = await Phone.SignedInAsync(username);
        foreach (var config in configs)
            await phone.Get<WireGuardConfigStore>().AddAsync(config);
        phone.Tap("我的配置");
        return phone;
    }

    [Fact]
    public async Task Add_IsListedAndStored_ThenEditKeepsItsId()
    {
        var phone = await OnConfigsTabAsync("una");
        Assert.Contains("暂无配置", phone.Screen);

        phone.Tap("添加配置");
        // Each Entry is found by its placeholder, and Type returns the Phone, so the calls chain
        // to fill name, keys, endpoint, address and DNS in turn.
        phone.Type("例如: 我的服务器", "家").Type("gJ1f2k...", Key()).Type("uyVLUEqJiSqG7Di9...", Key())
            .Type("192.168.1.1 或 example.com", "198.51.100.7").Type("10.0.0.2/24", "10.0.0.2/24").Type("8.8.8.8", "1.1.1.1");
        var list = phone.Tap("保存");
        Assert.Contains("家", list);
        Assert.Contains("198.51.100.7", list);
        var added = Assert.Single(await phone.Get<WireGuardConfigStore>().LoadAllAsync());
        // The config's id must also appear in wg_configs.json in the data folder.
        Assert.Contains(added.Id, File.ReadAllText(Path.Combine(Phone.DataDir, "wg_configs.json")));

        Assert.Contains("家", phone.Tap("编辑"));
        // The entry with placeholder 51820 is the port; it is changed to 443.
        phone.Type("例如: 我的服务器", "公司").Type("51820", "443");
        Assert.Contains("公司", phone.Tap("保存"));

        var edited = Assert.Single(await phone.Get<WireGuardConfigStore>().LoadAllAsync());
        // Editing must keep the id and private key while changing name and port.
        Assert.Equal((added.Id, "公司", 443, added.PrivateKey), (edited.Id, edited.Name, edited.EndpointPort, edited.PrivateKey));
    }

    [Fact]
    public async Task Delete_CancelKeeps_ConfirmRemoves()
    {
        var phone = await OnConfigsTabAsync("vic", Config("旧的", Key()));

        Assert.Contains("确定删除「旧的」？", phone.Tap("删除"));
        Assert.Contains("旧的", phone.Tap("取消"));
        phone.Tap("删除");
        // While the dialog is open, Render gives page elements no number, so this 删除 can only
        // match the dialog's button, not the list's.
        var screen = phone.Tap("删除");

        Assert.Contains("暂无配置", screen);
        Assert.Empty(await phone.Get<WireGuardConfigStore>().LoadAllAsync());
    }

    [Fact]
    public async Task Select_StartsTunnel_IPv6Endpoint_MalformedKeyAlertsAndSetsError()
    {
        var v6 = Config("六号", Key());
        // A bracketed IPv6 address with its port must pass through to the connection log verbatim.
        v6.Endpoint = "[2001:db8::1]:51820";
        var phone = await OnConfigsTabAsync("wes", Config("好的", Key()), v6, Config("坏的", "not-a-key"));

        phone.Tap("好的");
        Assert.Equal(ProxyStatus.Running, phone.Get<IProxyService>().Status);
        Assert.Contains("========== 好的 已连接 ==========", File.ReadAllText(FileLogger.TodayLogPath));

        phone.Tap("六号");
        Assert.Equal(ProxyStatus.Running, phone.Get<IProxyService>().Status);
        Assert.Contains("正在连接 六号 ([2001:db8::1]:51820)", File.ReadAllText(FileLogger.TodayLogPath));

        // A private key that is not valid Base64 makes the connection fail. The screen shows the
        // error, and the proxy status ends as Error.
        var screen = phone.Tap("坏的");
        Assert.Contains("连接失败", screen);
        Assert.Contains("Invalid key", screen);
        Assert.Equal(ProxyStatus.Error, phone.Get<IProxyService>().Status);
    }
}
