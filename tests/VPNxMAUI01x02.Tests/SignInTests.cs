/*
 * Drives the sign-in screens through Phone, which boots the app against an in-process API server
 * after emptying the shared data folder, then types into entries, taps by name or visible text and
 * asserts on the rendered screen. Each test checks the screen and also the state behind it: the
 * server's token table, the user's reset code, or the token kept in secure storage. Register and
 * reset both refuse a five-character password before accepting a longer one. A stopped server
 * gives the network error, and a token the server no longer knows sends the app back to login.
 */
using VPNxMAUI01x02.ViewModels;
using Xunit;

namespace VPNxMAUI01x02.Tests;

public class SignInTests
{
    [Fact]
    public async Task Register_ShortPasswordRefused_ThenSignsInAndLoadsAccount()
    {
        var phone = await Phone.StartAsync();

        phone.Type("UsernameEntry", "carol").Type("PasswordEntry", "12345");
        Assert.Contains("密码长度不能少于6位", phone.Tap("RegisterBtn"));
        // Only the password is retyped; the second tap on register must pass the length check and
        // land on the VPN page.
        var screen = phone.Type("PasswordEntry", "secret1").Tap("RegisterBtn");

        Assert.Contains("VpnControlPage", screen);
        Assert.Equal("carol", phone.Get<VpnControlViewModel>().AccountName);
        // The stored token must be a key in the server's token table that maps to carol, so the
        // app kept the session issued at registration.
        var token = await SecureStorage.GetAsync("auth_token");
        Assert.Equal("carol", phone.Server.Tokens[token!].Username);
    }

    [Fact]
    public async Task LogIn_EmptyFieldsAndWrongPasswordRefused_ThenSignsIn()
    {
        var phone = await Phone.StartAsync();
        await phone.SignUpAsync("dave");

        // Login is tapped with both entries still empty, before anything is typed.
        Assert.Contains("请输入用户名和密码", phone.Tap("LoginBtn"));
        Assert.Contains("用户名或密码错误", phone.LogIn("dave", "wrong-password"));
        Assert.Contains("VpnControlPage", phone.LogIn("dave"));
        Assert.Equal("dave", phone.Get<VpnControlViewModel>().AccountName);
    }

    [Fact]
    public async Task ResetPassword_WithMailedCode_ThenLogInWithNewPassword()
    {
        var phone = await Phone.StartAsync();
        await phone.SignUpAsync("erin");
        phone.Tap("忘记密码？");

        Assert.Contains("验证码已发送到邮箱", phone.Type("EmailEntry", "erin").Tap("SendCodeBtn"));
        // The reset code is read from the server's user record rather than from a mail; "12345" is
        // one character short of the six-character minimum.
        phone.Type("CodeEntry", phone.Server.FindUser("erin")!.ResetCode!).Type("NewPassEntry", "12345");
        Assert.Contains("密码长度不能少于6位", phone.Tap("ResetBtn"));
        var screen = phone.Type("NewPassEntry", "newpass1").Tap("ResetBtn");

        Assert.Contains("欢迎回来", screen);
        // LogIn's default password "secret1" was replaced by the reset, so it must now fail.
        Assert.Contains("用户名或密码错误", phone.LogIn("erin"));
        Assert.Contains("VpnControlPage", phone.LogIn("erin", "newpass1"));
    }

    [Fact]
    public async Task ServerNotThere_ShowsNetworkError()
    {
        var phone = await Phone.StartAsync();
        // The app restarts on the stopped server's URL, so no request is answered; frank never
        // signed up, which does not matter here.
        await phone.Server.App.StopAsync();
        phone = phone.Restart();

        Assert.Contains("网络错误，请检查连接", phone.LogIn("frank"));
    }

    [Fact]
    public async Task SessionRejected_OnLoadedPage_ClearsTokenAndShowsLogin()
    {
        var phone = await Phone.SignedInAsync("grace");

        // Emptying the server's tokens makes the stored session invalid; leaving the VPN page and
        // returning makes it load again, and the rejected call both clears auth_token and shows
        // the login page.
        phone.Server.Tokens.Clear();
        phone.Tap("我的配置");
        var screen = phone.Tap("VPN");

        Assert.Contains("LoginPage", screen);
        Assert.Null(await SecureStorage.GetAsync("auth_token"));
    }
}
