namespace VPNxMAUI01x02.Models
{
    /// <summary>
    /// One WireGuard tunnel: the app's own configs and the nodes the service hands out (Id = slot id).
    /// </summary>
    public class WireGuardConfig
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string PrivateKey { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public int EndpointPort { get; set; } = 51820;
        public string Address { get; set; } = "";
        public string Dns { get; set; } = "";
        public string AllowedIPs { get; set; } = "0.0.0.0/0";
    }
}
