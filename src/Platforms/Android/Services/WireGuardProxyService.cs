/*
 * Runs one WireGuard tunnel on Android through the WireGuard GoBackend, turning a stored
 * WireGuardConfig into the library's Config and bringing the tunnel up or down. Start, stop and
 * restart are serialized by one semaphore, and the unlocked StopInternalAsync does the actual
 * teardown so that callers already holding the lock can reuse it. Every assignment to Status
 * raises StatusChanged, so listeners see each move through Starting, Running, Stopping, Stopped or
 * Error. The tunnel object created on start is kept so the same instance can later be handed to
 * SetState for teardown.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Com.Wireguard.Android.Backend;
using VPNxMAUI01x02.Services;
using Com.Wireguard.Config;
using System.Net;
using Java.Lang;
using Java.Lang.Reflect;
using VPNxMAUI01x02.Models;

namespace VPNxMAUI01x02.Platforms.Android.Services
{
    public class WireGuardProxyService : IProxyService
    {
        private readonly GoBackend _backend;
        /// <summary>
        /// Replaced on each start and never cleared; StopInternalAsync only sends DOWN once a start
        /// has created it.
        /// </summary>
        private TunnelImpl? _tunnel;
        private ProxyStatus _status;
        /// <summary>
        /// A count of one makes this a non-reentrant mutex: a method holding it must not call a
        /// public method that waits on it, which is why stopping inside StartAsync goes through
        /// StopInternalAsync.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public WireGuardProxyService()
        {
            var context = global::Android.App.Application.Context;
            _backend = new GoBackend(context);
        }

        public ProxyStatus Status
        {
            get => _status;
            // The event fires on every assignment, even when the value is unchanged, and runs on
            // whichever thread sets the status.
            private set { _status = value; StatusChanged?.Invoke(value); }
        }

        public event Action<ProxyStatus>? StatusChanged;
        /// <summary>
        /// Configs are handed to StartAsync as objects, so this always reports no file path.
        /// </summary>
        public string? CurrentConfigPath => null;

        public Intent? GetVpnPermissionIntent()
        {
            // VpnService.Prepare returns null once the user has granted VPN consent; otherwise it
            // returns an Intent the caller must launch so the user can approve before StartAsync.
            return VpnService.Prepare(global::Android.App.Application.Context);
        }

        public async Task StartAsync(WireGuardConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);

            await _lock.WaitAsync();
            try
            {
                // A running tunnel is torn down first, inside the same lock, so a second start
                // with another config replaces it instead of adding a second tunnel.
                if (Status == ProxyStatus.Running)
                    await StopInternalAsync();

                Status = ProxyStatus.Starting;
                // Only the host part of Endpoint is kept and EndpointPort supplies the port.
                var serverIp = EndpointHost(config.Endpoint);
                FileLogger.Write("WG", $"正在连接 {config.Name} ({serverIp}:{config.EndpointPort})");

                // Bad keys, addresses, DNS servers or endpoints surface here as exceptions and
                // land in the catch below, leaving Status at Error.
                var wgConfig = BuildConfig(config);
                // A fresh tunnel object per start; its Name is what the backend reads for this
                // tunnel.
                _tunnel = new TunnelImpl(config.Name);

                // GoBackend.SetState 首次可能超时，自动重试一次
                var result = TrySetStateUp(wgConfig, config.Name, true);

                FileLogger.Write("WG", $"GoBackend.SetState 返回: {result}");

                // Running is set only after SetState returned without throwing; the returned state
                // itself is only logged, not checked.
                Status = ProxyStatus.Running;
                FileLogger.Write("WG", $"========== {config.Name} 已连接 ==========");
            }
            catch (System.Exception ex)
            {
                FileLogger.Write("WG", $"启动失败: {ex}", LogLevel.Error);
                // Status moves to Error and the exception is rethrown, so callers must catch it;
                // the finally block still releases the lock.
                Status = ProxyStatus.Error;
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Calls SetState(UP) at most twice: the first failure, whatever the exception type, is
        /// logged and retried at once, and a second failure is rethrown to StartAsync.
        /// </summary>
        private ITunnel.State TrySetStateUp(Config wgConfig, string name, bool retryOnTimeout)
        {
            int attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    FileLogger.Write("WG", $"准备调用 GoBackend.SetState(UP)...（第{attempt}次）");
                    // The result is the state the backend reports after the call, for example Up
                    // on success.
                    return _backend.SetState(_tunnel!, ITunnel.State.Up, wgConfig);
                }
                catch (System.Exception ex)
                {
                    FileLogger.Write("WG", $"SetState 第{attempt}次抛出异常: {ex}", LogLevel.Error);
                    if (ex.InnerException != null)
                        FileLogger.Write("WG", $"内部异常: {ex.InnerException}", LogLevel.Error);

                    // 首次失败自动重试
                    if (attempt == 1)
                    {
                        FileLogger.Write("WG", "首次失败，自动重试一次...");
                        continue;
                    }
                    throw;
                }
            }
        }

        private static bool IsTimeoutException(System.Exception ex)
        {
            return ex.ToString().Contains("TimeoutException", StringComparison.Ordinal);
        }

        /// <summary>
        /// Can be called when nothing was ever started; the status still passes from Stopping to
        /// Stopped.
        /// </summary>
        public async Task StopAsync()
        {
            await _lock.WaitAsync();
            try
            {
                await StopInternalAsync();
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task RestartAsync(WireGuardConfig config)
        {
            // Stopping runs under the lock, which is released before StartAsync because StartAsync
            // waits on the same non-reentrant semaphore and would otherwise block forever.
            await _lock.WaitAsync();
            try
            {
                await StopInternalAsync();
            }
            finally
            {
                _lock.Release();
            }
            await StartAsync(config);
        }

        /// <summary>
        /// Returns a completed task because all work here is synchronous; it takes no lock, so
        /// callers must already hold _lock.
        /// </summary>
        private Task StopInternalAsync()
        {
            Status = ProxyStatus.Stopping;
            FileLogger.Write("WG", "========== 断开中 ==========");

            try
            {
                // With no tunnel yet, no DOWN call is made, but the status still ends in Stopped.
                if (_tunnel != null)
                {
                    var result = _backend.SetState(_tunnel, ITunnel.State.Down, null);
                    FileLogger.Write("WG", $"GoBackend.SetState(DOWN) 返回: {result}");
                }
            }
            catch (System.Exception ex)
            {
                // Teardown errors are only logged as warnings, so a stop ends in Stopped even when
                // the backend threw.
                FileLogger.Write("WG", $"断开时异常: {ex.Message}", LogLevel.Warn);
            }

            Status = ProxyStatus.Stopped;
            FileLogger.Write("WG", "========== 已断开 ==========");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a single-peer config: the interface from private key, addresses and DNS, and one
        /// peer from public key, endpoint and allowed IPs, each parsed from its stored text.
        /// </summary>
        private static Config BuildConfig(WireGuardConfig cfg)
        {
            var ifaceBuilder = new Interface.Builder()
                .ParsePrivateKey(cfg.PrivateKey)
                .ParseAddresses(cfg.Address)
                .ParseDnsServers(cfg.Dns);

            var peerBuilder = new Peer.Builder()
                .ParsePublicKey(cfg.PublicKey)
                .ParseEndpoint($"{EndpointHost(cfg.Endpoint)}:{cfg.EndpointPort}")
                .ParseAllowedIPs(cfg.AllowedIPs);

            return new Config.Builder()
                .SetInterface(ifaceBuilder.Build())
                .AddPeer(peerBuilder.Build())
                .Build();
        }

        /// <summary>
        /// The host part of an endpoint: an IPv6 literal, bracketed or bare, is kept whole in
        /// brackets; otherwise whatever follows a colon is dropped.
        /// </summary>
        private static string EndpointHost(string endpoint) =>
            IPEndPoint.TryParse(endpoint, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? $"[{ip.Address}]" : endpoint.Split(':')[0];

        /// <summary>
        /// Derives from Java.Lang.Object because ITunnel is a bound Java interface, which a managed
        /// class can only implement through a Java peer object.
        /// </summary>
        private sealed class TunnelImpl(string name) : Java.Lang.Object, ITunnel
        {
            public string Name => name;

            /// <summary>
            /// Called by the backend when the tunnel state changes; it only logs and does not
            /// update Status.
            /// </summary>
            public void OnStateChange(ITunnel.State state)
            {
                FileLogger.Write("WG", $"Tunnel 状态变更: {state}");
            }
        }
    }
}
