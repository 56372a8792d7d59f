namespace VPNxMAUI01x02.Models
{
    public class AccountDto
    {
        public string Id { get; set; } = "";
        public string Username { get; set; } = "";
    }

    public class SubscriptionResponse
    {
        public string? PackageName { get; set; }
        public DateTime ExpireTime { get; set; }
    }

    /// <summary>A VPS (country/region) the user can pick.</summary>
    public class VpsNodeInfo
    {
        public string Id { get; set; } = "";
        public string NodeName { get; set; } = "";
        public string Country { get; set; } = "";
    }

    /// <summary>A slot reserved for the user on a VPS, with its tunnel settings.</summary>
    public class VpnNodeDto
    {
        public string SlotId { get; set; } = "";
        public string NodeName { get; set; } = "";
        public string PrivateKey { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public int EndpointPort { get; set; }
        public string Address { get; set; } = "";
        public string Dns { get; set; } = "";
        public string AllowedIPs { get; set; } = "";

        public WireGuardConfig ToWireGuardConfig() => new()
        {
            Id = SlotId,
            Name = NodeName,
            PrivateKey = PrivateKey,
            PublicKey = PublicKey,
            Endpoint = Endpoint,
            EndpointPort = EndpointPort,
            Address = Address,
            Dns = Dns,
            AllowedIPs = AllowedIPs
        };
    }

    public class PackageDto
    {
        public string Id { get; set; } = "";
        public string? PackageName { get; set; }
        public string? PackageType { get; set; }
        public string? PackageDescription { get; set; }
        public string? PackagePrice { get; set; }
    }

    public class AppVersionResponse
    {
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
    }

    public class LoginRequest
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }

    public class RegisterRequest : LoginRequest
    {
    }

    public class ForgotPasswordRequest
    {
        public string Email { get; set; } = "";
    }

    public class ResetPasswordRequest
    {
        public string Email { get; set; } = "";
        public string Code { get; set; } = "";
        public string NewPassword { get; set; } = "";
    }

    public class HeartbeatRequest
    {
        public string SlotId { get; set; } = "";
    }

    public class ReleaseSlotRequest : HeartbeatRequest
    {
    }
}
