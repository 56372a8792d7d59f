using VPNxMAUI01x02.ViewModels;

namespace VPNxMAUI01x02.Views;

public partial class WireGuardConfigsPage : ContentPage
{
    private readonly WireGuardConfigsViewModel _vm;

    public WireGuardConfigsPage(WireGuardConfigsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Reloads on each appearance, so a config saved on the edit page is listed on return.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
