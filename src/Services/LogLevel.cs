namespace VPNxMAUI01x02.Services
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }
}
