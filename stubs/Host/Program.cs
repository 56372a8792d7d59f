// Starts the app as the phone does and plays the platform on this console: the screen is printed
// after each line of input has settled. VPN_API_URL points the app at the API stand-in.
using VPNxMAUI01x02.Host;

var host = AppHost.Start(Environment.GetEnvironmentVariable("VPN_APP_DATA")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vpnxmaui01x02"));
Console.WriteLine(AppHost.Help);
var echo = Console.IsInputRedirected;
for (var line = ""; line != null; line = host.HasQuit ? null : Console.ReadLine())
{
    if (echo && line != "") Console.WriteLine($"> {line}");
    if (host.Do(line) is { } problem) Console.WriteLine(problem);
    try
    {
        host.Settle();
    }
    catch (TimeoutException ex)
    {
        Console.WriteLine(ex.Message);
    }
    Console.Write(host.Render());
}
