// Stand-in for the Android host: starts the app as Android's MainApplication does
// (MauiProgram.CreateMauiApp), then plays the platform and shows the screen as text.
using System.Reflection;
using Microsoft.Maui.Controls.Internals;

namespace VPNxMAUI01x02.Host;

public sealed partial class AppHost
{
    public record Dialog(string Title, string? Message, string[] Buttons, Action<string> Answer);

    readonly List<(object Target, string?[] Keys)> _targets = [];
    IMauiContext _context = null!;

    public UiThread Ui { get; } = new();
    internal StandInAnimations Animations { get; } = new();
    public List<Dialog> Dialogs { get; } = [];
    public List<string> OpenedUrls { get; } = [];
    public bool HasQuit { get; private set; }
    public IServiceProvider Services { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    /// <summary>Starts the app with its data in <paramref name="dataDir"/>, as the phone starts it.</summary>
    public static AppHost Start(string dataDir)
    {
        var host = new AppHost();
        host.Ui.Invoke(() => host.Boot(dataDir));
        return host;
    }

    void Boot(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        DispatcherProvider.SetCurrent(Ui);
        var version = typeof(MauiProgram).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
        HostServices.SetEssential(typeof(SecureStorage), new FileSecureStorage(Path.Combine(dataDir, "secure_storage.json")));
        HostServices.SetEssential(typeof(FileSystem), new FolderFileSystem(dataDir));
        HostServices.SetEssential(typeof(AppInfo), new HostAppInfo(version));
        HostServices.SetEssential(typeof(Launcher), new UrlOpener(OpenedUrls));
        HostServices.SetEssential(typeof(Browser), new UrlOpener(OpenedUrls));
        Platform.CurrentActivity = new Android.App.Activity();

        var mauiApp = MauiProgram.CreateMauiApp();
        Services = mauiApp.Services;
        _context = new MauiContext(new HostServices(mauiApp.Services, this));
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        // Application.Quit ends up at this Terminate command. On Android that would end the
        // activity; here it only sets HasQuit, which Render and the console loop check.
        Attach(app, new StandInHandler(new CommandMapper<IElement, IElementHandler> { ["Terminate"] = (_, _, _) => HasQuit = true }));
        Window = (Window)((IApplication)app).CreateWindow(new ActivationState(_context));
        Window.ModalPushed += (_, e) => AttachPage(e.Modal);
        Attach(Window, new StandInHandler());
        if (Window.Page is Shell shell)
        {
            shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentState)) ShowShellPage(shell); };
            ShowShellPage(shell);
        }
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    /// <summary>What Android's shell views do: create the current tab's page and give pages their handlers.</summary>
    void ShowShellPage(Shell shell)
    {
        ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        AttachPage(shell);
    }

    void Attach(Element element, IElementHandler handler)
    {
        handler.SetMauiContext(_context);
        element.Handler = handler;
    }

    void AttachPage(Page? page)
    {
        for (; page != null; page = (page as IPageContainer<Page>)?.CurrentPage ?? (page as Shell)?.CurrentPage)
            if (page.Handler == null)
                Attach(page, new StandInViewHandler());
    }

    internal Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var done = new TaskCompletionSource<bool>();
        string[] buttons = [.. new[] { args.Accept, args.Cancel }.OfType<string>()];
        // No native alert appears, unlike Android: the alert waits in Dialogs until Tap answers
        // it, and the task then gives true only for the accept button.
        Dialogs.Add(new Dialog(args.Title, args.Message, buttons, b => done.TrySetResult(b == args.Accept)));
        return done.Task;
    }

    internal Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
    {
        var done = new TaskCompletionSource<string>();
        string[] buttons = [.. args.Buttons.Append(args.Destruction).Append(args.Cancel).OfType<string>()];
        Dialogs.Add(new Dialog(args.Title, null, buttons, b => done.TrySetResult(b)));
        return done.Task;
    }

    /// <summary>
    /// Waits until what the last input set off has run its course: no work queued, animations
    /// finished, and every flow under way waiting only on an open dialog or a looping animation.
    /// </summary>
    public void Settle(int timeoutMs = 30_000)
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        Ui.Invoke(Animations.ForgetLoops);
        while (true)
        {
            var settled = Ui.Invoke(() => Ui.QueueEmpty && !Animations.FinishAll() && Ui.QueueEmpty
                && Ui.Operations <= Dialogs.Count + Animations.Count);
            if (Ui.Crash is { } crash)
                throw new InvalidOperationException("应用崩溃", crash);
            if (settled)
                return;
            if (waited.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException($"{timeoutMs} ms 内屏幕没有稳定下来");
            Thread.Sleep(10);
        }
    }
}
