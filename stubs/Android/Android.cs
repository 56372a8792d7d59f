// Stand-in for the Android APIs the app calls: only those members, in the namespaces the app names.
// Files go to folders of this machine; the VPN consent is given by the stand-in user.
using Android.Content;

namespace Android.Util
{
    /// <summary>Logcat stand-in: lines go to the debug output.</summary>
    public static class Log
    {
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            System.Diagnostics.Debug.WriteLine($"{level}/{tag}: {msg}");
            return 0;
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        /// <summary>The external files folder is a folder under the app's data folder of this machine.</summary>
        public Java.IO.File? GetExternalFilesDir(string? type) =>
            new(Path.Combine(FileSystem.AppDataDirectory, "external", type ?? ""));
    }

    public class Intent(string action)
    {
        public string Action { get; } = action;
    }
}

namespace Android.App
{
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Views.Window Window { get; } = new();

        /// <summary>The stand-in user allows what is asked: a VPN consent intent grants VPN permission.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action == Net.VpnService.ServiceInterface)
                File.WriteAllText(Net.VpnService.ConsentFile, "");
        }
    }
}

namespace Android.Net
{
    public class VpnService
    {
        internal const string ServiceInterface = "android.net.VpnService";

        /// <summary>The system's record of the user's consent, kept beside the app's data.</summary>
        internal static string ConsentFile => Path.Combine(FileSystem.AppDataDirectory, "vpn_consent");

        /// <summary>An intent that asks the user, until the user has allowed the VPN; then null.</summary>
        public static Intent? Prepare(Context context) => File.Exists(ConsentFile) ? null : new Intent(ServiceInterface);
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Lollipop = 21, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(int Argb)
    {
        public static Color ParseColor(string colorString) =>
            new(Convert.ToInt32(colorString.TrimStart('#').PadLeft(8, 'F'), 16));
    }
}

namespace Android.Views
{
    [Flags] public enum WindowManagerFlags { TranslucentStatus = 0x04000000, DrawsSystemBarBackgrounds = unchecked((int)0x80000000) }
    [Flags] public enum SystemUiFlags { LayoutStable = 0x100 }
    [Flags] public enum StatusBarVisibility { Visible = 0 }

    public class View
    {
        public StatusBarVisibility SystemUiVisibility { get; set; }
    }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public Graphics.Color StatusBarColor { get; private set; }
        public View DecorView { get; } = new();
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetStatusBarColor(Graphics.Color color) => StatusBarColor = color;
    }
}

namespace Java.Lang
{
    public class Object;
}

namespace Java.Lang.Reflect
{
    /// <summary>Only so that the namespace the app imports exists.</summary>
    public class Method;
}

namespace Java.IO
{
    public class File(string path)
    {
        public string AbsolutePath { get; } = Path.GetFullPath(path);
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>Android's Platform.CurrentActivity; the host sets the activity it plays.</summary>
    public static class PlatformActivity
    {
        static Android.App.Activity? _current;

        extension(Platform)
        {
            public static Android.App.Activity? CurrentActivity { get => _current; set => _current = value; }
        }
    }
}
