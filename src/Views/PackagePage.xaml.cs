/*
 * Lists the packages fetched from the injected ApiClient and lets the user buy one. Each time the
 * page appears, the list is cleared and rebuilt in code as one card per package, showing the name,
 * type badge, optional description, price and a buy button. Tapping buy creates an order on the
 * server, asks for confirmation and then opens that order's payment page in the system browser.
 */
using VPNxMAUI01x02.Services;

namespace VPNxMAUI01x02.Views;

public partial class PackagePage : ContentPage
{
    readonly ApiClient _api;

    public PackagePage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    /// <summary>
    /// Reloads on every appearance, including when the user returns to the app after the browser
    /// payment.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadPackagesAsync();
    }

    async Task LoadPackagesAsync()
    {
        LoadingIndicator.IsVisible = true;
        EmptyLabel.IsVisible = false;
        // Clearing first stops repeated appearances from stacking duplicate cards.
        PackageList.Children.Clear();

        try
        {
            var result = await _api.GetPackagesAsync();
            // A null result makes Code null, which is not 200, so short-circuiting skips the Data
            // checks. A non-200 code, a missing list and an empty list all show the same empty
            // message.
            if (result?.Code != 200 || result.Data == null || result.Data.Count == 0)
            {
                EmptyLabel.Text = "暂无可用套餐";
                EmptyLabel.IsVisible = true;
                return;
            }

            foreach (var pkg in result.Data)
            {
                var frame = new Frame
                {
                    CornerRadius = 12,
                    Padding = new Microsoft.Maui.Thickness(16),
                    BackgroundColor = Colors.White,
                    BorderColor = Color.FromArgb("#e0e0e0"),
                    HasShadow = false,
                };

                var layout = new VerticalStackLayout { Spacing = 6 };

                layout.Children.Add(new Label
                {
                    Text = pkg.PackageName ?? "套餐",
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                });

                var typeBadge = new Label
                {
                    Text = pkg.PackageType ?? "",
                    FontSize = 12,
                    TextColor = Color.FromArgb("#4361ee"),
                    BackgroundColor = Color.FromArgb("#eef0ff"),
                    Padding = new Microsoft.Maui.Thickness(6, 2),
                };
                layout.Children.Add(typeBadge);

                if (!string.IsNullOrEmpty(pkg.PackageDescription))
                {
                    layout.Children.Add(new Label
                    {
                        Text = pkg.PackageDescription,
                        FontSize = 13,
                        TextColor = Color.FromArgb("#666"),
                    });
                }

                var bottomRow = new HorizontalStackLayout
                {
                    Spacing = 8,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Microsoft.Maui.Thickness(0, 6, 0, 0),
                };

                // Concatenation turns a null price into an empty string, so the label then shows
                // only the currency sign.
                var priceLabel = new Label
                {
                    Text = "¥" + pkg.PackagePrice,
                    FontSize = 22,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#4361ee"),
                    VerticalOptions = LayoutOptions.Center,
                };

                var buyBtn = new Button
                {
                    Text = "购买",
                    BackgroundColor = Color.FromArgb("#4361ee"),
                    TextColor = Colors.White,
                    CornerRadius = 20,
                    HeightRequest = 40,
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                };

                // The package id is copied into a local for the handler. The name and price
                // fallbacks only affect the confirmation text; only the id is sent to the server.
                var pkgId = pkg.Id;
                buyBtn.Clicked += async (s, e) => await OnBuyClicked(pkgId, pkg.PackageName ?? "套餐", pkg.PackagePrice ?? "0");

                bottomRow.Children.Add(priceLabel);
                bottomRow.Children.Add(buyBtn);
                layout.Children.Add(bottomRow);

                frame.Content = layout;
                PackageList.Children.Add(frame);
            }
        }
        catch
        {
            EmptyLabel.Text = "无法获取套餐列表，请检查网络";
            EmptyLabel.IsVisible = true;
        }
        finally
        {
            // Hides the spinner on every path, including the early return for an empty list.
            LoadingIndicator.IsVisible = false;
        }
    }

    /// <summary>
    /// The order is created before the confirmation dialog appears, so choosing cancel does not
    /// undo the CreateOrderAsync call.
    /// </summary>
    async Task OnBuyClicked(string packageId, string packageName, string price)
    {
        try
        {
            var result = await _api.CreateOrderAsync(packageId);
            if (result?.Code != 200 || result.Data == null)
            {
                await DisplayAlert("下单失败", result?.Msg ?? "请稍后重试", "确定");
                return;
            }

            var orderSn = result.Data;
            // The order number returned in Data becomes the last path segment of the payment page
            // address.
            var payUrl = $"https://api.example/api/pay/page/{orderSn}";

            var confirm = await DisplayAlert("确认支付", $"购买 {packageName} ¥{price}，将跳转到浏览器支付", "去支付", "取消");
            if (confirm)
            {
                // Launcher hands the address to the system browser. This page does not track
                // whether the payment completes.
                await Launcher.OpenAsync(new Uri(payUrl));
            }
        }
        catch (Exception)
        {
            await DisplayAlert("错误", "网络错误，请检查连接", "确定");
        }
    }
}
