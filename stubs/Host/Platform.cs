// Stand-in for what Android gives a MAUI app: the UI thread and its dispatcher, Essentials
// (storage in a folder of this machine, app info, launcher, browser), handlers and animations.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Animation = Microsoft.Maui.Animations.Animation;

namespace VPNxMAUI01x02.Host;

/// <summary>The UI thread: runs posted work in order and counts the async void flows under way.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = [];
    readonly Thread _thread;
    int _operations;

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public Exception? Crash { get; private set; }
    public int Operations => Volatile.Read(ref _operations);
    public bool QueueEmpty => _queue.Count == 0;

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception ex) { Crash ??= ex; }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));
    public override void OperationStarted() => Interlocked.Increment(ref _operations);
    public override void OperationCompleted() => Interlocked.Decrement(ref _operations);
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs <paramref name="work"/> on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action work) => Invoke(() => { work(); return 0; });

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);
    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start() => _timer ??= new System.Threading.Timer(_ => ui.Dispatch(Fire), null, Interval, Interval);
        public void Stop() { _timer?.Dispose(); _timer = null; }

        void Fire()
        {
            if (!IsRunning) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>Android's secure storage: a JSON file in the app's folder.</summary>
sealed class FileSecureStorage(string path) : ISecureStorage
{
    Dictionary<string, string> Load() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : [];

    void Save(Dictionary<string, string> all) => File.WriteAllText(path, JsonSerializer.Serialize(all));

    public Task<string?> GetAsync(string key) => Task.FromResult(Load().GetValueOrDefault(key));

    public Task SetAsync(string key, string value)
    {
        var all = Load();
        all[key] = value;
        Save(all);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var all = Load();
        var removed = all.Remove(key);
        Save(all);
        return removed;
    }

    public void RemoveAll() => Save([]);
}

sealed class FolderFileSystem(string dataDir) : IFileSystem
{
    public string CacheDirectory => Path.Combine(dataDir, "cache");
    public string AppDataDirectory => dataDir;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

sealed class HostAppInfo(string version) : IAppInfo
{
    public string PackageName => "com.vpnxmaui01x02.app";
    public string Name => "闪连VPN";
    public string VersionString => version;
    public Version Version => Version.Parse(version);
    public string BuildString => "1";
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>Launcher and browser: print and remember the address they were asked to open.</summary>
sealed class UrlOpener(List<string> opened) : ILauncher, IBrowser
{
    Task<bool> Open(Uri uri)
    {
        lock (opened) opened.Add(uri.ToString());
        Console.WriteLine($"[浏览器] 打开 {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open(uri);
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Open(uri);
    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
    public Task<bool> TryOpenAsync(Uri uri) => Open(uri);
}

/// <summary>A handler with no native view: enough for MAUI to give the element a context, navigation and events.</summary>
sealed class StandInHandler(CommandMapper? commands = null) : ElementHandler<IElement, object>(new PropertyMapper<IElement>(), commands)
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>A page's handler; a navigation page's stack changes at once, as it asks.</summary>
sealed class StandInViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>(), Commands)
{
    static readonly CommandMapper<IView, IViewHandler> Commands = new()
    {
        ["RequestNavigation"] = (_, view, request) =>
            ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request!).NavigationStack),
    };

    protected override object CreatePlatformView() => new();
}

/// <summary>
/// Animations run in virtual time: the host finishes them while it waits for the screen to settle.
/// One that restarts itself as it finishes (a loop, only for looks) is left for the next wait.
/// </summary>
sealed class StandInAnimations : IAnimationManager, ITicker
{
    readonly List<Animation> _running = [];
    readonly HashSet<Animation> _looping = [];
    bool _finishing;

    public int Count => _running.Count;
    public ITicker Ticker => this;
    public double SpeedModifier { get; set; } = 1;
    public bool AutoStartTicker { get; set; }

    public void Add(Animation animation)
    {
        _running.Add(animation);
        if (_finishing) _looping.Add(animation);
    }

    public void Remove(Animation animation) => _running.Remove(animation);

    /// <summary>Finishes every animation that is not a loop; false when there was none.</summary>
    public bool FinishAll()
    {
        var due = _running.Except(_looping).ToList();
        _finishing = true;
        foreach (var animation in due)
        {
            while (!animation.HasFinished)
                animation.Tick(Math.Max(animation.Duration, 16));
            _running.Remove(animation);
        }
        _finishing = false;
        return due.Count > 0;
    }

    public void ForgetLoops() => _looping.Clear();

    public bool IsRunning => false;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }
    public void Start() { }
    public void Stop() { }
}

/// <summary>The app's services, with what the platform adds: animations and the alert and action sheet dialogs.</summary>
sealed class HostServices(IServiceProvider app, AppHost host) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type serviceType) =>
        serviceType == typeof(IAnimationManager) ? host.Animations : app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)host.ShowAlert,
        "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)host.ShowActionSheet,
        _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType}");

    internal static void SetEssential(Type type, object implementation) =>
        (type.GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)
            ?? type.GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!)
        .Invoke(null, [implementation]);
}
