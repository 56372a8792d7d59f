using VPNxMAUI01x02.ViewModels;

namespace VPNxMAUI01x02.Views;

/// <summary>
/// WireGuard 配置编辑页面
/// 用于新增或编辑一个 WireGuard 配置条目
/// </summary>
public partial class WireGuardConfigEditPage : ContentPage
{
    /// <summary>
    /// Takes the view model from the caller; the XAML bindings compile against this type.
    /// </summary>
    public WireGuardConfigEditPage(WireGuardConfigEditViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent so the Entry bindings resolve against the view model.
        BindingContext = vm;
    }
}
