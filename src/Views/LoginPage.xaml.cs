/*
 * Runs one sign-in screen that switches between a login/register mode and a password-reset mode by
 * toggling which controls are visible. Login and register check the entry fields, call the
 * injected ApiClient, store the returned token and close the modal page on success. Reset takes
 * two steps: first a code is requested by email, then the email, code and new password are
 * submitted, after which the page returns to login mode. Every outcome is reported through
 * ShowInfo in one shared label.
 */
using VPNxMAUI01x02.Services;

namespace VPNxMAUI01x02.Views;

public partial class LoginPage : ContentPage
{
    readonly ApiClient _api;
    bool _isForgotMode;

    public LoginPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    /// <summary>
    /// Recolors the Android status bar each time the page appears. The window comes from the
    /// current activity and may be null, in which case nothing changes.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        var window = Platform.CurrentActivity?.Window;
        if (window != null && Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
        {
            // Translucent status must be cleared and system bar backgrounds enabled for
            // SetStatusBarColor to take effect.
            window.ClearFlags(Android.Views.WindowManagerFlags.TranslucentStatus);
            window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
            window.SetStatusBarColor(Android.Graphics.Color.ParseColor("#FF5252"));
            window.DecorView.SystemUiVisibility = (Android.Views.StatusBarVisibility)Android.Views.SystemUiFlags.LayoutStable;
        }
    }

    /// <summary>
    /// Called from the back link and after a successful reset. It hides InfoLabel, so any message
    /// shown just before it disappears.
    /// </summary>
    void ShowLoginMode()
    {
        _isForgotMode = false;
        SubtitleLabel.Text = "欢迎回来";
        ForgotFields.IsVisible = false;
        LoginBtn.IsVisible = true;
        RegisterBtn.IsVisible = true;
        ResetBtn.IsVisible = false;
        ForgotPassLabel.IsVisible = true;
        BackToLoginLabel.IsVisible = false;
        InfoLabel.IsVisible = false;
    }

    /// <summary>
    /// The send button is re-enabled here because a successful send leaves it disabled. Re-entering
    /// this mode is the only way shown to send another code.
    /// </summary>
    void ShowForgotMode()
    {
        _isForgotMode = true;
        SubtitleLabel.Text = "找回密码";
        ForgotFields.IsVisible = true;
        LoginBtn.IsVisible = false;
        RegisterBtn.IsVisible = false;
        ResetBtn.IsVisible = true;
        ForgotPassLabel.IsVisible = false;
        BackToLoginLabel.IsVisible = true;
        InfoLabel.IsVisible = false;
        SendCodeBtn.IsEnabled = true;
        SendCodeBtn.Text = "发送";
    }

    /// <summary>
    /// The username is trimmed but the password is sent exactly as typed, so surrounding spaces
    /// count as part of it. The button is disabled only after validation passes, and finally
    /// restores it on every path out of the request.
    /// </summary>
    async void OnLoginClicked(object sender, EventArgs e)
    {
        var username = UsernameEntry.Text?.Trim();
        var password = PasswordEntry.Text;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            ShowInfo("请输入用户名和密码", true);
            return;
        }

        LoginBtn.IsEnabled = false;
        LoginBtn.Text = "登录中...";
        InfoLabel.IsVisible = false;

        try
        {
            var data = await _api.LoginAsync(username, password);
            // Success needs both code 200 and a payload. A 200 with null Data falls to the else
            // branch and shows the server message or the fallback text.
            if (data?.Code == 200 && data.Data != null)
            {
                // The token save is awaited before the modal closes, so it has finished by the
                // time the page is gone.
                await _api.SaveTokenAsync(data.Data);
                await Navigation.PopModalAsync();
            }
            else
            {
                ShowInfo(data?.Msg ?? "用户名或密码错误", true);
            }
        }
        catch (Exception)
        {
            ShowInfo("网络错误，请检查连接", true);
        }
        finally
        {
            LoginBtn.IsEnabled = true;
            LoginBtn.Text = "登录";
        }
    }

    async void OnRegisterClicked(object sender, EventArgs e)
    {
        var username = UsernameEntry.Text?.Trim();
        var password = PasswordEntry.Text;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            ShowInfo("请输入用户名和密码", true);
            return;
        }
        // Only registration enforces the 6-character minimum; login sends whatever is entered. For
        // example, a 5-character password is rejected here without any request.
        if (password.Length < 6)
        {
            ShowInfo("密码长度不能少于6位", true);
            return;
        }

        RegisterBtn.IsEnabled = false;
        RegisterBtn.Text = "注册中...";
        InfoLabel.IsVisible = false;

        try
        {
            var data = await _api.RegisterAsync(username, password);
            if (data?.Code == 200 && data.Data != null)
            {
                await _api.SaveTokenAsync(data.Data);
                await Navigation.PopModalAsync();
            }
            else
            {
                ShowInfo(data?.Msg ?? "注册失败", true);
            }
        }
        catch (Exception)
        {
            ShowInfo("网络错误，请检查连接", true);
        }
        finally
        {
            RegisterBtn.IsEnabled = true;
            RegisterBtn.Text = "注册";
        }
    }

    void OnForgotPassTapped(object sender, TappedEventArgs e)
    {
        ShowForgotMode();
    }

    void OnBackToLoginTapped(object sender, TappedEventArgs e)
    {
        ShowLoginMode();
    }

    async void OnSendCodeClicked(object sender, EventArgs e)
    {
        var email = EmailEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowInfo("请输入邮箱", true);
            return;
        }

        // Disabling the button while the request runs keeps repeated taps from sending several
        // codes.
        SendCodeBtn.IsEnabled = false;
        SendCodeBtn.Text = "发送中...";

        try
        {
            var data = await _api.ForgotPasswordAsync(email);
            // On success the button stays disabled with a sent label until ShowForgotMode runs
            // again. On failure or exception it is restored so the user can retry.
            if (data?.Code == 200)
            {
                ShowInfo("验证码已发送到邮箱", false);
                SendCodeBtn.Text = "已发送";
            }
            else
            {
                ShowInfo(data?.Msg ?? "发送失败", true);
                SendCodeBtn.IsEnabled = true;
                SendCodeBtn.Text = "发送";
            }
        }
        catch (Exception)
        {
            ShowInfo("网络错误，请检查连接", true);
            SendCodeBtn.IsEnabled = true;
            SendCodeBtn.Text = "发送";
        }
    }

    /// <summary>
    /// All three fields are required, and the new password follows the same 6-character rule as
    /// registration.
    /// </summary>
    async void OnResetClicked(object sender, EventArgs e)
    {
        var email = EmailEntry.Text?.Trim();
        var code = CodeEntry.Text?.Trim();
        var newPass = NewPassEntry.Text;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(newPass))
        {
            ShowInfo("请填写完整信息", true);
            return;
        }
        if (newPass.Length < 6)
        {
            ShowInfo("密码长度不能少于6位", true);
            return;
        }

        ResetBtn.IsEnabled = false;
        ResetBtn.Text = "重置中...";

        try
        {
            var data = await _api.ResetPasswordAsync(email, code, newPass);
            if (data?.Code == 200)
            {
                ShowInfo("密码已重置，请重新登录", false);
                // The 1.5-second pause leaves the success message readable before ShowLoginMode
                // hides the label and the fields are cleared.
                await Task.Delay(1500);
                ShowLoginMode();
                EmailEntry.Text = "";
                CodeEntry.Text = "";
                NewPassEntry.Text = "";
            }
            else
            {
                ShowInfo(data?.Msg ?? "重置失败", true);
            }
        }
        catch (Exception)
        {
            ShowInfo("网络错误，请检查连接", true);
        }
        finally
        {
            // Also runs after the switch to login mode, where the button is hidden, so it is ready
            // if reset mode is opened again.
            ResetBtn.IsEnabled = true;
            ResetBtn.Text = "重置密码";
        }
    }

    /// <summary>
    /// isError picks red for failures and green for confirmations. The label stays visible until a
    /// mode switch or a new login or register attempt hides it, or another message replaces it.
    /// </summary>
    void ShowInfo(string msg, bool isError)
    {
        InfoLabel.Text = msg;
        InfoLabel.TextColor = isError ? Color.FromArgb("#E53935") : Color.FromArgb("#43A047");
        InfoLabel.IsVisible = true;
    }
}
