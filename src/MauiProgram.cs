using VPNxMAUI01x02.Platforms.Android.Services;
using VPNxMAUI01x02.Services;
using VPNxMAUI01x02.ViewModels;
using VPNxMAUI01x02.Views;

namespace VPNxMAUI01x02;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<WireGuardConfigStore>();
        builder.Services.AddSingleton<WireGuardProxyService>();
        builder.Services.AddSingleton<IProxyService>(sp => sp.GetRequiredService<WireGuardProxyService>());
        builder.Services.AddSingleton(sp => new VpnControlViewModel(
            sp.GetRequiredService<ApiClient>(), sp.GetRequiredService<IProxyService>(), sp.GetRequiredService<SettingsService>())
        {
            GetVpnPermissionIntent = sp.GetRequiredService<WireGuardProxyService>().GetVpnPermissionIntent
        });
        builder.Services.AddTransient<WireGuardConfigsViewModel>();
        builder.Services.AddTransient<WireGuardConfigEditViewModel>();

        builder.Services.AddSingleton<VpnControlPage>();
        builder.Services.AddTransient<WireGuardConfigsPage>();
        builder.Services.AddTransient<PackagePage>();
        builder.Services.AddTransient<ProfilePage>();
        builder.Services.AddTransient<WireGuardConfigEditPage>();

        FileLogger.Init();
        return builder.Build();
    }
}
