using System.ComponentModel;
using System.Windows.Input;
using VPNxMAUI01x02.Models;
using VPNxMAUI01x02.Services;

namespace VPNxMAUI01x02.ViewModels;

/// <summary>
/// Edits the config named by ?configId=, or a new one with a fresh Id when none is named.
/// </summary>
public class WireGuardConfigEditViewModel : INotifyPropertyChanged, IQueryAttributable
{
    private readonly WireGuardConfigStore _store;
    private WireGuardConfig _config = new();
    private bool _isNew = true;

    public WireGuardConfigEditViewModel(WireGuardConfigStore store)
    {
        _store = store;
        SaveCommand = new Command(async () => await SaveAsync());
    }

    public string Name { get => _config.Name; set => _config.Name = value; }
    public string PrivateKey { get => _config.PrivateKey; set => _config.PrivateKey = value; }
    public string PublicKey { get => _config.PublicKey; set => _config.PublicKey = value; }
    public string Endpoint { get => _config.Endpoint; set => _config.Endpoint = value; }
    public int EndpointPort { get => _config.EndpointPort; set => _config.EndpointPort = value; }
    public string Address { get => _config.Address; set => _config.Address = value; }
    public string Dns { get => _config.Dns; set => _config.Dns = value; }
    public string AllowedIPs { get => _config.AllowedIPs; set => _config.AllowedIPs = value; }

    public ICommand SaveCommand { get; }

    public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (!query.TryGetValue("configId", out var id)) return;
        var all = await _store.LoadAllAsync();
        var found = all.FirstOrDefault(c => c.Id == id?.ToString());
        if (found == null) return;
        _config = found;
        _isNew = false;
        // Every field changed at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private async Task SaveAsync()
    {
        if (_isNew)
            await _store.AddAsync(_config);
        else
            await _store.UpdateAsync(_config);
        await Shell.Current.GoToAsync("..");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
