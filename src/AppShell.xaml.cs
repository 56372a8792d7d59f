using VPNxMAUI01x02.Views;

namespace VPNxMAUI01x02;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        Routing.RegisterRoute(nameof(PackagePage), typeof(PackagePage));
        Routing.RegisterRoute(nameof(ProfilePage), typeof(ProfilePage));
        Routing.RegisterRoute(nameof(WireGuardConfigEditPage), typeof(WireGuardConfigEditPage));
    }
}
