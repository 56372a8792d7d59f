namespace VPNxMAUI01x02.Models
{
    public class AppSettings
    {
        public string? SelectedVpsId { get; set; }
        public string? SelectedVpsName { get; set; }
    }
}
