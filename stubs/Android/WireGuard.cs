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
        public static void Key(string? text)
        {
            if (!Convert.TryFromBase64String(text?.Trim() ?? "", new byte[32], out var n) || n != 32)
                throw new FormatException($"Invalid key: {text}");
        }

        /// <summary>Parses each entry of a comma-separated list.</summary>
        public static void Each(string? list, Action<string> parse)
        {
            foreach (var entry in (list ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                parse(entry);
        }

        public static IPAddress Address(string text) =>
            IPAddress.TryParse(text, out var ip) ? ip : throw new FormatException($"Invalid address: {text}");

        /// <summary>An address with an optional /prefix, as in Address and AllowedIPs.</summary>
        public static void Network(string text)
        {
            var parts = text.Split('/');
            var max = Address(parts[0]).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
            if (parts.Length > 2 || parts.Length == 2 && !(int.TryParse(parts[1], out var p) && p >= 0 && p <= max))
                throw new FormatException($"Invalid network: {text}");
        }
    }

    public class Config
    {
        public class Builder
        {
            Interface? _interface;

            public Builder SetInterface(Interface value) { _interface = value; return this; }
            public Builder AddPeer(Peer peer) => this;
            public Config Build() => _interface != null ? new() : throw new FormatException("Config has no interface");
        }
    }

    public class Interface
    {
        public class Builder
        {
            bool _hasKey;

            public Builder ParsePrivateKey(string privateKey) { Parse.Key(privateKey); _hasKey = true; return this; }
            public Builder ParseAddresses(string addresses) { Parse.Each(addresses, Parse.Network); return this; }
            public Builder ParseDnsServers(string dnsServers) { Parse.Each(dnsServers, d => Parse.Address(d)); return this; }
            public Interface Build() => _hasKey ? new() : throw new FormatException("Interface has no private key");
        }
    }

    public class Peer
    {
        public class Builder
        {
            bool _hasKey;

            public Builder ParsePublicKey(string publicKey) { Parse.Key(publicKey); _hasKey = true; return this; }

            public Builder ParseEndpoint(string endpoint)
            {
                var colon = endpoint.LastIndexOf(':');
                var host = colon > 0 ? endpoint[..colon] : "";
                if (host.Length == 0 || Uri.CheckHostName(host) == UriHostNameType.Unknown
                    || !int.TryParse(endpoint[(colon + 1)..], out var port) || port is < 1 or > 65535)
                    throw new FormatException($"Invalid endpoint: {endpoint}");
                return this;
            }

            public Builder ParseAllowedIPs(string allowedIps) { Parse.Each(allowedIps, Parse.Network); return this; }
            public Peer Build() => _hasKey ? new() : throw new FormatException("Peer has no public key");
        }
    }
}
