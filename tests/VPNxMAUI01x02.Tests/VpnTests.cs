/*
 * Exercises the VPN control page through Phone and checks the server's slot table, heartbeats and
 * regions along with the IProxyService status. Unpaid accounts are asked to buy and get no slot;
 * paid accounts are asked once for VPN permission, then connect holding a single slot.
 * Disconnecting, switching region while connected, a region kept across restart, and tunnel
 * failures each assert screen text, slots and proxy status. Failures are forced through
 * GoBackend.TimeoutsAhead and through a region whose host the config builders reject.
 */
using Com.Wireguard.Android.Backend;
using VPNxMAUI01x02.Services;
using VPNxMAUI01x02.Stubs;
using VPNxMAUI01x02.ViewModels;
using Xunit;

namespace VPNxMAUI01x02.Tests;

public class VpnTests
{
    [Fact]
    public async Task LoadsAccount_WithoutSubscription_AsksToBuyAndFetchesNoNode()
    {
        var phone = await Phone.SignedInAsync("ivan");

        var drawer = phone.Tap("MenuBtn");
        Assert.Contains("ivan", drawer);
        Assert.Contains("未购买套餐", drawer);
        Assert.Contains("版本 1.0.0", drawer);
        // The region list loads even without a subscription: three nodes from the server.
        Assert.Equal(3, phone.Get<VpnControlViewModel>().AvailableVpsNodes.Count);

        phone.Back();
        Assert.Contains("请先购买套餐", phone.Tap("BtnLabel"));
        // The buy prompt comes before any node request, so the server has no slot.
        Assert.Empty(phone.Server.Slots);
    }

    [Fact]
    public async Task Connect_AsksPermissionOnce_ThenTunnelUpWithHeartbeat()
    {
        var phone = await Phone.SignedInAsync("judy", paid: true);

        // The first tap only asks for permission; confirming does not connect, so a second tap is
        // needed.
        Assert.Contains("需要 VPN 权限", phone.Tap("BtnLabel"));
        phone.Tap("确定");
        var screen = phone.Tap("BtnLabel");

        Assert.Contains("✓", screen);
        Assert.DoesNotContain("需要 VPN 权限", screen);
        Assert.Equal(ProxyStatus.Running, phone.Get<IProxyService>().Status);
        var slot = Assert.Single(phone.Server.Slots.Values);
        Assert.Equal("judy", slot.Owner.Username);
        // Heartbeats come from a background loop, so WaitFor polls up to 100 times at 50 ms, about
        // five seconds, instead of asserting at once.
        Phone.WaitFor(() => slot.Heartbeats > 0);
    }

    [Fact]
    public async Task Disconnect_ReleasesSlotAndStopsTunnel()
    {
        var phone = await Phone.ConnectedAsync("kate");

        var screen = phone.Tap("ShieldIcon");

        Assert.Contains("轻触连接", screen);
        Assert.Empty(phone.Server.Slots);
        Assert.Equal(ProxyStatus.Stopped, phone.Get<IProxyService>().Status);
    }

    [Fact]
    public async Task ChangeRegionWhileConnected_SwitchesOnNextTap()
    {
        var phone = await Phone.ConnectedAsync("leo");
        phone.Tap("MenuBtn");
        phone.Tap("变更国家和地区");

        // Choosing another region while connected offers a switch button rather than switching
        // immediately.
        Assert.Contains("切换", phone.Tap("新加坡 (新加坡)"));
        var screen = phone.Tap("切换");

        Assert.Contains("已连接 · 点击断开", screen);
        Assert.Contains("网络：新加坡", screen);
        // Still one slot after the switch, now on the Singapore node, so the first slot was
        // released.
        Assert.Equal("vps-sg", Assert.Single(phone.Server.Slots.Values).Vps.Id);
        Assert.Equal(ProxyStatus.Running, phone.Get<IProxyService>().Status);
    }

    [Fact]
    public async Task ChosenRegion_SurvivesRestart_AndIsWhereTheNextConnectGoes()
    {
        var phone = await Phone.SignedInAsync("mia", paid: true);
        phone.Tap("MenuBtn");
        phone.Tap("变更国家和地区");
        phone.Tap("洛杉矶 (美国)");

        // Restart keeps the data folder, so the chosen region is read back from it.
        phone = phone.Restart();
        Assert.Contains("网络：洛杉矶", phone.Screen);
        // Permission is asked again after the restart before the connecting tap.
        phone.Tap("BtnLabel");
        phone.Tap("确定");
        phone.Tap("BtnLabel");

        Assert.Equal("vps-us", Assert.Single(phone.Server.Slots.Values).Vps.Id);
    }

    [Fact]
    public async Task TunnelFailures_ShowErrorUI()
    {
        // The device does not answer twice: TrySetStateUp gives up after its retry.
        var phone = await Phone.SignedInAsync("ned", paid: true);
        phone.Tap("BtnLabel");
        phone.Tap("确定");
        // Set after permission is granted so both timeouts hit the connect attempt, using up
        // TrySetStateUp's single retry.
        GoBackend.TimeoutsAhead = 2;

        Assert.Contains("网络有点小问题，请重试", phone.Tap("BtnLabel"));
        Assert.Equal(ProxyStatus.Error, phone.Get<IProxyService>().Status);
        // Zero left shows both timeouts were consumed.
        Assert.Equal(0, GoBackend.TimeoutsAhead);

        // A node the config builders reject.
        phone = await Phone.StartAsync();
        // Replaced before signing up and logging in, so the app loads the bad host and the connect
        // is expected to use it.
        phone.Server.Regions[0] = new Vps("vps-jp", "东京", "日本", "bad host");
        await phone.SignUpAsync("olga", paid: true);
        phone.LogIn("olga");
        phone.Tap("BtnLabel");
        phone.Tap("确定");

        Assert.Contains("网络有点小问题，请重试", phone.Tap("BtnLabel"));
        Assert.Equal(ProxyStatus.Error, phone.Get<IProxyService>().Status);
    }
}
