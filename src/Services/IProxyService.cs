using VPNxMAUI01x02.Models;

namespace VPNxMAUI01x02.Services
{
    public enum ProxyStatus
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Error
    }

    /// <summary>
    /// The tunnel as the app sees it; on Android, WireGuardProxyService.
    /// </summary>
    public interface IProxyService
    {
        ProxyStatus Status { get; }
        event Action<ProxyStatus>? StatusChanged;
        string? CurrentConfigPath { get; }
        Task StartAsync(WireGuardConfig config);
        Task StopAsync();
        Task RestartAsync(WireGuardConfig config);
    }
}
