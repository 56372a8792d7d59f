using VPNxMAUI01x02.ViewModels;

namespace VPNxMAUI01x02.Views;

/// <summary>
/// The signed-in account, as the VPN page last loaded it.
/// </summary>
public partial class ProfilePage : ContentPage
{
    public ProfilePage(VpnControlViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
