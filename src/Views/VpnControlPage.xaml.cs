/*
 * Runs a one-button VPN screen. Each time it appears it compares the server's app version,
 * requires a stored token, reloads view-model data and, the first time only, starts an endless
 * shadow rotation. A tap on the main button starts the view model's connect or toggle call on a
 * background task and shows a 3-2-1 countdown. It then reads the view model's state to pick the
 * connected, idle or error visuals. The page keeps its own _isConnecting and _isConnected flags
 * next to the view model's IsConnected, and drawer handlers keep IsMenuOpen in step so the back
 * button closes the menu first.
 */
using Microsoft.Maui.Layouts;
using VPNxMAUI01x02.ViewModels;
using VPNxMAUI01x02.Services;

namespace VPNxMAUI01x02.Views
{
    public partial class VpnControlPage : ContentPage
    {
        private readonly VpnControlViewModel _vm;
        private readonly ApiClient _api;
        private bool _isAnimating;
        /// <summary>
        /// Set while a connect, switch, node fetch or permission request is in progress;
        /// OnConnectClicked returns at once while it is true, so repeated taps cannot start a
        /// second task.
        /// </summary>
        private bool _isConnecting;
        /// <summary>
        /// The page's own record of a confirmed connection after the countdown; UpdateButtonText
        /// and OnConnectClicked read it together with _vm.IsConnected.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// OnAppearing fires on every display, so this flag makes sure StartShadowAnimation runs
        /// only once.
        /// </summary>
        private bool _hasAnimationStarted;
        /// <summary>
        /// Stops overlapping loads when OnAppearing runs again during its awaits; it is cleared
        /// after the load or the login redirect, but not on the update-and-quit path.
        /// </summary>
        private bool _isLoadingData = false;

        public VpnControlPage(VpnControlViewModel vm, ApiClient api)
        {
            InitializeComponent();
            _vm = vm;
            _api = api;
            BindingContext = vm;
            // Whenever the client raises OnUnauthorized, the handler pushes a modal login page.
            _api.OnUnauthorized += OnUnauthorized;

            // 待生效机器切换状态变化时更新UI
            _vm.PendingSwitchChanged += OnPendingSwitchChanged;
        }

        private void OnPendingSwitchChanged()
        {
            // UpdateButtonText touches controls, so the update is queued on the main thread
            // whichever thread raises the event.
            MainThread.BeginInvokeOnMainThread(() => UpdateButtonText());
        }

        private void UpdateButtonText()
        {
            // 已连接时显示"切换"
            if (_isConnected && _vm.IsConnected)
            {
                BtnLabel.IsVisible = true; BtnLabel.Text = "切换";
                ShieldIcon.IsVisible = false;
                StatusLabel.Text = "点击切换节点";
                MainButton.Fill = new SolidColorBrush(Color.FromArgb("#FF6B7B"));
                // Only Ellipse children of ShadowContainer are recoloured; other child types are
                // left unchanged.
                foreach (var child in ShadowContainer.Children)
                {
                    if (child is Microsoft.Maui.Controls.Shapes.Ellipse e)
                        e.Fill = new SolidColorBrush(Color.FromArgb("#F5B7B1"));
                }
            }
            else
            {
                // Reached whenever either flag is false, including when the page believes it is
                // connected but the view model does not.
                ResetToIdle();
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Android window setup that sets the status bar colour again on every appearance,
            // provided an activity window exists.
            var window = Platform.CurrentActivity?.Window;
            if (window != null && Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
                window.SetStatusBarColor(Android.Graphics.Color.ParseColor("#FF5252"));
                window.DecorView.SystemUiVisibility = (Android.Views.StatusBarVisibility)Android.Views.SystemUiFlags.LayoutStable;
            }

            if (!_isLoadingData)
            {
                _isLoadingData = true;

                try
                {
                    var versionResponse = await _api.GetAppVersionAsync();
                    if (versionResponse?.Code == 200 && versionResponse.Data != null)
                    {
                        // Any difference counts as an update, older or newer. For example, server
                        // "1.2.0" against installed "1.1.9" shows the alert, opens DownloadUrl and
                        // quits without loading data.
                        if (versionResponse.Data.Version != AppInfo.Current.VersionString)
                        {
                            await DisplayAlert("发现新版本",
                                $"当前版本：{AppInfo.Current.VersionString}\n最新版本：{versionResponse.Data.Version}\n\n请更新到最新版本以继续使用",
                                "立即更新");

                            await Browser.Default.OpenAsync(versionResponse.Data.DownloadUrl);
                            Application.Current?.Quit();
                            return;
                        }
                    }
                }
                catch { }

                // Reached when the versions match, the response isn't 200 or the check threw. With
                // no token a modal login page is pushed and the data reload is skipped.
                var token = await _api.GetTokenAsync();
                if (string.IsNullOrEmpty(token))
                {
                    var loginPage = new LoginPage(_api);
                    await Navigation.PushModalAsync(new NavigationPage(loginPage));
                    _isLoadingData = false;
                    return;
                }

                // 重新拉取用户内容数据
                await _vm.LoadFromApiAsync();
                _isLoadingData = false;
            }

            if (!_hasAnimationStarted)
            {
                _hasAnimationStarted = true;
                StartShadowAnimation();
            }
        }

        protected override void OnDisappearing() => base.OnDisappearing();

        /// <summary>
        /// Returning true in both branches suppresses default back handling: an open menu is
        /// closed, otherwise the app quits instead of navigating back.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (_vm.IsMenuOpen)
            {
                // The override is synchronous, so the close animation is started without being
                // awaited.
                _ = CloseMenuAnimation();
                return true;
            }
            Application.Current?.Quit();
            return true;
        }

        /// <summary>
        /// Each pass rotates from 0 to 360 over 3500 ms, then snaps back to 0, so the next RotateTo
        /// again covers a full turn instead of targeting an angle already reached.
        /// </summary>
        private async void StartShadowAnimation()
        {
            _isAnimating = true;
            ShadowContainer.Rotation = 0;
            while (_isAnimating)
            {
                await ShadowContainer.RotateTo(360, 3500, Easing.Linear);
                ShadowContainer.Rotation = 0;
            }
        }

        /// <summary>
        /// Three paths: a confirmed connection is switched through ToggleConnectionAsync; a stale
        /// page flag releases the slot and stops; otherwise the subscription is checked, a node is
        /// fetched if needed, VPN permission is requested and the connection starts.
        /// </summary>
        private async void OnConnectClicked(object? sender, TappedEventArgs e)
        {
            if (_isConnecting) return;

            if (_isConnected)
            {
                // 连接已确认，断开
                if (_vm != null && _vm.IsConnected)
                {
                    ShowConnectingUI();
                    _isConnecting = true;

                    // Runs on the thread pool, so the countdown below keeps updating the UI
                    // meanwhile.
                    var switchTask = Task.Run(() => _vm.ToggleConnectionAsync());

                    // 倒计时 3→2→1，与切换逻辑同步等待完成
                    for (int i = 3; i >= 1; i--)
                    {
                        CountdownLabel.Text = i.ToString();
                        // Delays only after 3 and 2: the label reads 3 at 0 s, 2 at 1 s and 1 at 2
                        // s, and then the wait for the task begins.
                        if (i > 1) await Task.Delay(1000);
                    }
                    // 确保后台任务已完成（最多再等10秒）
                    try { await switchTask.WaitAsync(TimeSpan.FromSeconds(10)); } catch (TimeoutException) { } catch { }

                    // The outcome comes from the view model even if the task threw or timed out:
                    // still connected shows connected visuals, IsManualDisconnect goes to idle,
                    // and anything else shows the error.
                    if (_vm.IsConnected)
                    {
                        _isConnected = true;
                        ShowConnectedUI();
                    }
                    else if (_vm.IsManualDisconnect)
                    {
                        _isConnected = false;
                        ResetToIdle();
                    }
                    else
                    {
                        _isConnected = false;
                        ShowErrorUI();
                    }
                    _isConnecting = false;
                }
                else
                {
                    // The page flag says connected but the view model does not, so the slot is
                    // released and the connection stopped. Stop errors are ignored so the UI
                    // always returns to idle.
                    await _vm.ReleaseCurrentSlotAsync();
                    try { await _vm.StopConnectAsync(); } catch { }
                    _isConnected = false;
                    ResetToIdle();
                }
                return;
            }

            // Connecting requires a subscription that exists and hasn't expired.
            if (!_vm.HasSubscription || _vm.IsExpired)
            {
                await DisplayAlert("提示", "请先购买套餐", "确定");
                return;
            }

            // When no config is chosen, the first node returned for SelectedVpsId is converted and
            // stored, which also updates the displayed names. _isConnecting blocks taps during the
            // fetch.
            if (_vm.SelectedConfig == null)
            {
                _isConnecting = true;
                try
                {
                    var res = await _api.GetNodesAsync(_vm.SelectedVpsId);
                    if (res?.Code != 200 || res.Data == null || res.Data.Count == 0)
                    {
                        await DisplayAlert("提示", "暂无可用节点，请稍后重试", "确定");
                        _isConnecting = false;
                        return;
                    }
                    var config = res.Data.First().ToWireGuardConfig();
                    _vm.SelectedConfig = config;
                    _vm.SelectedVpsName = config.Name;
                    _vm.NetworkText = $"网络：{config.Name}";
                }
                catch
                {
                    await DisplayAlert("提示", "获取节点失败，请检查网络", "确定");
                    _isConnecting = false;
                    return;
                }
            }

            _isConnecting = true;
            // A non-null intent means system VPN permission is still needed. The permission
            // activity is launched and this tap ends, so the user taps again after granting. With
            // no current activity the flow goes on to connect.
            var intent = _vm.GetVpnPermissionIntent?.Invoke() as Android.Content.Intent;
            if (intent != null)
            {
                var activity = Platform.CurrentActivity;
                if (activity != null)
                {
                    activity.StartActivityForResult(intent, 1000);
                    await DisplayAlert("需要 VPN 权限", "请在弹出的对话框中允许 VPN 连接。", "确定");
                    _isConnecting = false;
                    return;
                }
            }

            ShowConnectingUI();

            // 倒计时 3→2→1，与连接逻辑同步等待完成
            var connectTask = Task.Run(() => _vm.StartConnectAsync(_vm.SelectedConfig!));
            for (int i = 3; i >= 1; i--)
            {
                CountdownLabel.Text = i.ToString();
                if (i > 1) await Task.Delay(1000);
            }
            // 确保连接已完成（最多再等10秒）
            try { await connectTask.WaitAsync(TimeSpan.FromSeconds(10)); } catch (TimeoutException) { } catch { }

            // Unlike the switch path there is no manual-disconnect branch; any failure shows the
            // error UI and _isConnected stays false.
            if (_vm.IsConnected)
            {
                _isConnected = true;
                ShowConnectedUI();
            }
            else
            {
                ShowErrorUI();
            }
            _isConnecting = false;
        }

        /// <summary>
        /// Only CountdownLabel shows in the button; the shadow tint is left as it was.
        /// </summary>
        private void ShowConnectingUI()
        {
            CountdownLabel.IsVisible = true;
            BtnLabel.IsVisible = false;
            ShieldIcon.IsVisible = false;
            ErrorLabel.IsVisible = false;
            StatusLabel.Text = "连接中...";
            MainButton.Fill = new SolidColorBrush(Color.FromArgb("#FF6B7B"));
        }

        private void ShowConnectedUI()
        {
            CountdownLabel.IsVisible = false;
            BtnLabel.IsVisible = false;
            ShieldIcon.IsVisible = true;
            ErrorLabel.IsVisible = false;
            StatusLabel.Text = "已连接 · 点击断开";
            MainButton.Fill = new SolidColorBrush(Color.FromArgb("#42A5F5"));
            foreach (var child in ShadowContainer.Children)
            {
                if (child is Microsoft.Maui.Controls.Shapes.Ellipse e)
                    e.Fill = new SolidColorBrush(Color.FromArgb("#BBDEFB"));
            }
        }

        private void ShowErrorUI()
        {
            CountdownLabel.IsVisible = false;
            BtnLabel.IsVisible = true;
            ShieldIcon.IsVisible = false;
            ErrorLabel.IsVisible = true;
            // Keeps the start text so the user can retry. The status text is cleared because
            // ErrorLabel is shown instead.
            BtnLabel.Text = "开启\n闪连";
            StatusLabel.Text = "";
            MainButton.Fill = new SolidColorBrush(Color.FromArgb("#FF6B7B"));
            foreach (var child in ShadowContainer.Children)
            {
                if (child is Microsoft.Maui.Controls.Shapes.Ellipse e)
                    e.Fill = new SolidColorBrush(Color.FromArgb("#F5B7B1"));
            }
        }

        /// <summary>
        /// Also the fallback for UpdateButtonText when the page and the view model disagree about
        /// the connection.
        /// </summary>
        private void ResetToIdle()
        {
            CountdownLabel.IsVisible = false;
            BtnLabel.IsVisible = true;
            ShieldIcon.IsVisible = false;
            ErrorLabel.IsVisible = false;
            BtnLabel.Text = "开启\n闪连";
            StatusLabel.Text = "轻触连接";
            MainButton.Fill = new SolidColorBrush(Color.FromArgb("#FF6B7B"));
            foreach (var child in ShadowContainer.Children)
            {
                if (child is Microsoft.Maui.Controls.Shapes.Ellipse e)
                    e.Fill = new SolidColorBrush(Color.FromArgb("#F5B7B1"));
            }
        }

        // ===== Token 过期 → 跳转登录页 =====
        private async void OnUnauthorized()
        {
            // Navigation is posted to the main thread; every raise pushes another login page.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                var loginPage = new LoginPage(_api);
                await Navigation.PushModalAsync(new NavigationPage(loginPage));
            });
        }

        #region 菜单动画

        private async void OnMenuClicked(object? sender, TappedEventArgs e)
        {
            MenuOverlay.IsVisible = true;
            // The drawer starts at -280 and slides to 0 in 250 ms. IsMenuOpen is set only after
            // the slide ends, so a back press during the slide quits instead of closing.
            MenuDrawer.TranslationX = -280;
            await MenuDrawer.TranslateTo(0, 0, 250, Easing.CubicOut);
            _vm.IsMenuOpen = true;
        }

        private async void OnOverlayClicked(object? sender, TappedEventArgs e)
        {
            await CloseMenuAnimation();
        }

        private async Task CloseMenuAnimation()
        {
            // Reverse slide to -280 in 200 ms; the overlay is hidden and IsMenuOpen cleared only
            // after it finishes.
            await MenuDrawer.TranslateTo(-280, 0, 200, Easing.CubicIn);
            MenuOverlay.IsVisible = false;
            _vm.IsMenuOpen = false;
        }

        private async void OnBottomBarClicked(object? sender, TappedEventArgs e)
        {
            await Shell.Current.GoToAsync("PackagePage");
        }

        private async void OnProfileClicked(object? sender, TappedEventArgs e)
        {
            await CloseMenuAnimation();
            await Shell.Current.GoToAsync("ProfilePage");
        }

        private async void OnSwitchNodeClicked(object? sender, TappedEventArgs e)
        {
            await CloseMenuAnimation();
            if (!_vm.HasSubscription || _vm.IsExpired)
            {
                await DisplayAlert("提示", "请先购买套餐", "确定");
                return;
            }
            var nodes = _vm.AvailableVpsNodes;
            if (nodes.Count == 0)
            {
                await DisplayAlert("提示", "暂无可用节点", "确定");
                return;
            }
            // Options read "name (country)" and the choice is matched back by the same string, so
            // two nodes with equal name and country resolve to the first.
            var options = nodes.Select(n => $"{n.NodeName} ({n.Country})").ToArray();
            var selected = await DisplayActionSheet("选择节点", "取消", null, options);
            // The sheet yields null or the cancel text when dismissed; both leave the selection
            // unchanged.
            if (!string.IsNullOrEmpty(selected) && selected != "取消")
            {
                var node = nodes.FirstOrDefault(n => $"{n.NodeName} ({n.Country})" == selected);
                if (node != null)
                {
                    // Only the id and name change here; SelectedConfig is left as it was.
                    _vm.SelectedVpsId = node.Id;
                    _vm.SelectedVpsName = node.NodeName;
                }
            }
        }

        private async void OnComingSoonClicked(object? sender, TappedEventArgs e)
        {
            await CloseMenuAnimation();
            await DisplayAlert("提示", "即将开放", "确定");
        }

        private async void OnRenewClicked(object? sender, EventArgs e)
        {
            await CloseMenuAnimation();
            await Shell.Current.GoToAsync("PackagePage");
        }

        private async void OnLogoutClicked(object? sender, TappedEventArgs e)
        {
            // The menu closes only after confirmation; then the view model logs out and a modal
            // login page is pushed.
            bool confirm = await DisplayAlert("退出登录", "确定要退出当前账号吗？", "确定", "取消");
            if (confirm)
            {
                await CloseMenuAnimation();
                _vm.Logout();
                var loginPage = new LoginPage(_api);
                await Navigation.PushModalAsync(new NavigationPage(loginPage));
            }
        }

        #endregion
    }
}
