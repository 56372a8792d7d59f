// Stand-in for the WireGuard tunnel library (com.wireguard.android:tunnel): the config builders
// really parse; GoBackend is a device that records the tunnel's state and moves no packets.
using System.Net;

namespace Com.Wireguard.Android.Backend
{
    public interface ITunnel
    {
        enum State { Down, Toggle, Up }

        string Name { get; }
        void OnStateChange(State newState);
    }

    public class GoBackend(global::Android.Content.Context context)
    {
        readonly global::Android.Content.Context _context = context;
        ITunnel? _up;

        /// <summary>The tunnel that is up on this device, for the status bar's VPN key.</summary>
        public static string? TunnelUp { get; private set; }

        /// <summary>How many of the next SetState(Up) calls time out, as a device that does not answer; set only by tests.</summary>
        public static int TimeoutsAhead { get; set; }

        public ITunnel.State SetState(ITunnel tunnel, ITunnel.State state, Config.Config? config)
        {
            if (state == ITunnel.State.Up)
            {
                ArgumentNullException.ThrowIfNull(config);
                if (TimeoutsAhead > 0)
                {
                    TimeoutsAhead--;
                    throw new TimeoutException("VPN service did not start in time");
                }
                if (_up != null && _up != tunnel)
                    SetState(_up, ITunnel.State.Down, null);
                _up = tunnel;
                TunnelUp = tunnel.Name;
            }
            else if (_up == tunnel)
            {
                _up = null;
                TunnelUp = null;
            }
            tunnel.OnStateChange(state);
            return state;
        }
    }
}

namespace Com.Wireguard.Config
{
    static class Parse
    {
        public static byte[] Key(string? text)
        {
            var bytes = new byte[32];
            if (!Convert.TryFromBase64String(text?.Trim() ?? "", bytes, out var n) || n != 32)
                throw new FormatException($"Invalid key: {text}");
            return bytes;
        }

        public static string[] List(string? text) =>
            (text ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        public static IPAddress Address(string text) =>
            IPAddress.TryParse(text, out var ip) ? ip : throw new FormatException($"Invalid address: {text}");

        public static (IPAddress, int) Network(string text)
        {
            var parts = text.Split('/');
            var ip = Address(parts[0]);
            var max = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
            if (parts.Length > 2 || parts.Length == 2 && !(int.TryParse(parts[1], out var p) && p >= 0 && p <= max))
                throw new FormatException($"Invalid network: {text}");
            return (ip, parts.Length == 2 ? int.Parse(parts[1]) : max);
        }
    }

    public class Config
    {
        public Interface Interface { get; private init; } = null!;
        public IReadOnlyList<Peer> Peers { get; private init; } = [];

        public class Builder
        {
            Interface? _interface;
            readonly List<Peer> _peers = [];

            public Builder SetInterface(Interface value) { _interface = value; return this; }
            public Builder AddPeer(Peer peer) { _peers.Add(peer); return this; }

            public Config Build() => new()
            {
                Interface = _interface ?? throw new FormatException("Config has no interface"),
                Peers = _peers,
            };
        }
    }

    public class Interface
    {
        public byte[] PrivateKey { get; private init; } = [];
        public IReadOnlyList<(IPAddress, int)> Addresses { get; private init; } = [];
        public IReadOnlyList<IPAddress> DnsServers { get; private init; } = [];

        public class Builder
        {
            byte[]? _key;
            List<(IPAddress, int)> _addresses = [];
            List<IPAddress> _dns = [];

            public Builder ParsePrivateKey(string privateKey) { _key = Parse.Key(privateKey); return this; }
            public Builder ParseAddresses(string addresses) { _addresses = Parse.List(addresses).Select(Parse.Network).ToList(); return this; }
            public Builder ParseDnsServers(string dnsServers) { _dns = Parse.List(dnsServers).Select(Parse.Address).ToList(); return this; }

            public Interface Build() => new()
            {
                PrivateKey = _key ?? throw new FormatException("Interface has no private key"),
                Addresses = _addresses,
                DnsServers = _dns,
            };
        }
    }

    public class Peer
    {
        public byte[] PublicKey { get; private init; } = [];
        public (string Host, int Port)? Endpoint { get; private init; }
        public IReadOnlyList<(IPAddress, int)> AllowedIps { get; private init; } = [];

        public class Builder
        {
            byte[]? _key;
            (string, int)? _endpoint;
            List<(IPAddress, int)> _allowed = [];

            public Builder ParsePublicKey(string publicKey) { _key = Parse.Key(publicKey); return this; }

            public Builder ParseEndpoint(string endpoint)
            {
                var colon = endpoint.LastIndexOf(':');
                var host = colon > 0 ? endpoint[..colon].Trim('[', ']') : "";
                if (host.Length == 0 || Uri.CheckHostName(host) == UriHostNameType.Unknown
                    || !int.TryParse(endpoint[(colon + 1)..], out var port) || port is < 1 or > 65535)
                    throw new FormatException($"Invalid endpoint: {endpoint}");
                _endpoint = (host, port);
                return this;
            }

            public Builder ParseAllowedIPs(string allowedIps) { _allowed = Parse.List(allowedIps).Select(Parse.Network).ToList(); return this; }

            public Peer Build() => new()
            {
                PublicKey = _key ?? throw new FormatException("Peer has no public key"),
                Endpoint = _endpoint,
                AllowedIps = _allowed,
            };
        }
    }
}
