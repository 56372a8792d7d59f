/*
 * Shows saved WireGuard configs in a bindable list and turns list actions into store, proxy and
 * navigation calls. LoadAsync fills Configs from the store and must run before the list shows
 * anything. Deleting asks for confirmation, removes the entry from the store, then reloads.
 * Selecting a config starts the proxy with it, while add and edit navigate to the edit page by
 * route.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using VPNxMAUI01x02.Models;
using VPNxMAUI01x02.Services;

namespace VPNxMAUI01x02.ViewModels;

public class WireGuardConfigsViewModel : INotifyPropertyChanged
{
    private readonly WireGuardConfigStore _store;
    private readonly IProxyService _proxy;

    public ObservableCollection<WireGuardConfig> Configs { get; } = new();

    /// <summary>
    /// Computed from Configs, so bindings only see a change when HasConfigs is raised by hand.
    /// </summary>
    public bool HasConfigs => Configs.Count > 0;

    public ICommand SelectConfigCommand { get; }
    public ICommand AddConfigCommand { get; }
    public ICommand EditConfigCommand { get; }
    public ICommand DeleteConfigCommand { get; }

    public WireGuardConfigsViewModel(WireGuardConfigStore store, IProxyService proxy)
    {
        _store = store;
        _proxy = proxy;

        SelectConfigCommand = new Command<WireGuardConfig>(SelectConfig);
        AddConfigCommand = new Command(async () => await AddConfigAsync());
        EditConfigCommand = new Command<WireGuardConfig>(async c => await EditConfigAsync(c));
        DeleteConfigCommand = new Command<WireGuardConfig>(async c => await DeleteConfigAsync(c));
    }

    public async Task LoadAsync()
    {
        // Clearing first makes repeated calls rebuild the list instead of appending duplicates.
        Configs.Clear();
        var list = await _store.LoadAllAsync();
        foreach (var c in list)
            Configs.Add(c);
        // Raised once after filling, since the property has no setter that could notify.
        OnPropertyChanged(nameof(HasConfigs));
    }

    /// <summary>
    /// A config the tunnel rejects is reported instead of bringing the app down.
    /// </summary>
    private async void SelectConfig(WireGuardConfig config)
    {
        try
        {
            await _proxy.StartAsync(config);
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("连接失败", ex.Message, "确定");
        }
    }

    private static async Task AddConfigAsync()
    {
        await Shell.Current.GoToAsync("WireGuardConfigEditPage");
    }

    private static async Task EditConfigAsync(WireGuardConfig? config)
    {
        if (config == null) return;
        // The id goes in the query string so the edit page can find the stored config; the add
        // route sends none.
        await Shell.Current.GoToAsync($"WireGuardConfigEditPage?configId={config.Id}");
    }

    private async Task DeleteConfigAsync(WireGuardConfig? config)
    {
        if (config == null) return;

        var confirmed = await Shell.Current.DisplayAlert(
            "删除配置",
            $"确定删除「{config.Name}」？",
            "删除",
            "取消");

        // Cancelling leaves both the store and the list untouched.
        if (!confirmed) return;

        await _store.DeleteAsync(config.Id);
        // Reloading from the store keeps the list matching what remains stored.
        await LoadAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
