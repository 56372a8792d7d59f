/*
 * Drives the signed-in app through its account screens as a user would: Phone taps by visible text
 * or x:Name, and the screen text comes back. The tests then check that text, the opened URLs, the
 * server that Phone exposes, and secure storage. Each test signs in its own user. Together they
 * cover the package list and purchase flow, a refused order, the profile reached from the drawer,
 * logging out, and the back button up to leaving the app.
 */
using VPNxMAUI01x02.Services;
using VPNxMAUI01x02.ViewModels;
using Xunit;

namespace VPNxMAUI01x02.Tests;

public class AccountTests
{
    [Fact]
    public async Task Packages_Listed_CancelOpensNothing_PayOpensTheOrdersPage()
    {
        var phone = await Phone.SignedInAsync("pat");

        var list = phone.Tap("续费");
        Assert.Contains("月度会员", list);
        Assert.Contains("¥19.90", list);
        Assert.Contains("确认支付", phone.Tap("购买"));
        // Cancelling the payment dialog must open nothing; only 去支付 below hands the pay page to
        // the browser.
        phone.Tap("取消");
        Assert.Empty(phone.Host.OpenedUrls);
        phone.Tap("购买");
        phone.Tap("去支付");

        var url = Assert.Single(phone.Host.OpenedUrls);
        // The order number is whatever follows the pay-page prefix in the opened URL, so the
        // server's order can be looked up by it.
        var orderSn = url["https://api.example/api/pay/page/".Length..];
        Assert.False(phone.Server.Orders[orderSn].Paid);
        // Two orders are expected on the server at this point, although only one pay page was
        // opened.
        Assert.Equal(2, phone.Server.Orders.Count);
    }

    [Fact]
    public async Task Packages_RefusedOrder_EmptyList_ThenLoadedOnReappearing()
    {
        var phone = await Phone.SignedInAsync("rita");
        phone.Tap("续费");
        // A copy is kept so the same packages can be put back later in the test.
        var packages = phone.Server.Packages.ToList();
        phone.Server.Packages.Clear();

        // With no packages on the server, the order is refused, and the screen shows both 下单失败 and
        // the reason 套餐不存在.
        var refused = phone.Tap("购买");
        Assert.Contains("下单失败", refused);
        Assert.Contains("套餐不存在", refused);
        phone.Tap("确定");
        phone.Back();

        // Opening the page again with an empty list must show the empty-state text.
        Assert.Contains("暂无可用套餐", phone.Tap("续费"));

        // The session runs out while the page shows; signing in again brings the same page back.
        phone.Server.Packages.AddRange(packages);
        phone.Server.Tokens.Clear();
        // The profile call is awaited from the test, off the UI thread. Settle then waits for
        // whatever that call set off on screen before LogIn.
        await phone.Get<ApiClient>().GetProfileAsync();
        phone.Host.Settle();
        var screen = phone.LogIn("rita");
        Assert.Contains("月度会员", screen);
        // After signing in again, the restored packages must be listed and the empty-state text
        // gone, so the page reloaded as it reappeared.
        Assert.DoesNotContain("暂无可用套餐", screen);
    }

    [Fact]
    public async Task Profile_FromDrawer_ShowsAccount()
    {
        var phone = await Phone.SignedInAsync("quinn", paid: true);
        phone.Tap("MenuBtn");

        var screen = phone.Tap("quinn");

        Assert.Contains("ProfilePage", screen);
        Assert.Contains("quinn", screen);
        // The expiry date is 30 days after today, in yyyy-MM-dd form, next to the package name.
        Assert.Contains($"月度会员 · {DateTime.Now.AddDays(30):yyyy-MM-dd} 到期", screen);
    }

    [Fact]
    public async Task LogOut_CancelKeepsSession_ConfirmShowsLoginWithoutToken()
    {
        var phone = await Phone.SignedInAsync("sam");
        phone.Tap("MenuBtn");

        phone.Tap("退出登录");
        Assert.Contains("VpnControlPage", phone.Tap("取消"));
        // SecureStorage here is the host's JSON-file storage, so the token can be read straight
        // from it.
        Assert.NotNull(await SecureStorage.GetAsync("auth_token"));
        phone.Tap("退出登录");

        Assert.Contains("LoginPage", phone.Tap("确定"));
        Assert.Null(await SecureStorage.GetAsync("auth_token"));
        // Logging out also clears the account name held by the main view model.
        Assert.Equal("", phone.Get<VpnControlViewModel>().AccountName);
    }

    [Fact]
    public async Task Drawer_ComingSoon_Renew_AndBackButton()
    {
        var phone = await Phone.SignedInAsync("tom");

        phone.Tap("MenuBtn");
        Assert.Contains("即将开放", phone.Tap("推荐有奖"));
        Assert.DoesNotContain("变更国家和地区", phone.Tap("确定"));
        phone.Tap("MenuBtn");
        Assert.Contains("PackagePage", phone.Tap("续费会员"));
        phone.Back();

        phone.Tap("MenuBtn");
        // Back with the menu open is handled by the page, so the app keeps running. The second
        // back, from the main page, is not handled, and the host marks the app as quit.
        Assert.DoesNotContain("变更国家和地区", phone.Back());
        Assert.False(phone.Host.HasQuit);
        phone.Back();
        Assert.True(phone.Host.HasQuit);
    }
}
