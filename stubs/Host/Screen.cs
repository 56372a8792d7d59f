// The stand-in screen: the page on top as text, and the user's taps, typing and back button.
using System.Reflection;
using System.Text;

namespace VPNxMAUI01x02.Host;

public sealed partial class AppHost
{
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    public const string Help = "命令：tap <编号|名称|文字>　type <编号|名称|提示>=<内容>　back　quit";

    /// <summary>The page on top (a modal first) and any open dialog; numbers what can be tapped or typed into.</summary>
    public string Render() => Ui.Invoke(() =>
    {
        _targets.Clear();
        if (HasQuit) return "（应用已退出）\n";
        var text = new StringBuilder();
        var page = TopPage();
        var live = Dialogs.Count == 0;
        if (Com.Wireguard.Android.Backend.GoBackend.TunnelUp is { } tunnel)
            text.AppendLine($"[状态栏] 🔑 VPN 已连接：{tunnel}");
        text.AppendLine($"══ {page.GetType().Name} {page.Title} ══");
        var names = page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(page) != null)
            .ToDictionary(f => (Element)f.GetValue(page)!, f => f.Name);
        Walk(page, names, text, live);
        if (live && Window.Navigation.ModalStack.Count == 0 && Window.Page is Shell shell)
            foreach (var tab in shell.CurrentItem.Items.SelectMany(s => s.Items))
                Line(text, tab.Title, tab == shell.CurrentItem.CurrentItem.CurrentItem ? "标签（当前）" : "标签", tab, [tab.Title]);
        if (!live)
        {
            var dialog = Dialogs[^1];
            text.AppendLine($"┌── {dialog.Title} ──");
            if (!string.IsNullOrEmpty(dialog.Message))
                text.AppendLine("│ " + dialog.Message.Replace("\n", "\n│ "));
            foreach (var button in dialog.Buttons)
                Line(text, button, "按钮", (dialog, button), [button]);
        }
        return text.ToString();
    });

    void Walk(Element element, Dictionary<Element, string> names, StringBuilder text, bool live)
    {
        if (element is VisualElement { IsVisible: false }) return;
        var name = names.GetValueOrDefault(element);
        var (line, kind, keys) = element switch
        {
            Button b => (b.Text + (b.IsEnabled ? "" : "（不可用）"), "按钮", new[] { b.Text }),
            Entry e => ($"「{e.Placeholder}」{(e.IsPassword ? new string('*', e.Text?.Length ?? 0) : e.Text)}", "输入框", new[] { e.Placeholder }),
            Label l when !string.IsNullOrWhiteSpace(l.Text) => (l.Text.Replace('\n', ' '), "文字", new[] { l.Text.Replace('\n', ' ') }),
            ActivityIndicator { IsRunning: true } => ("加载中…", "", []),
            _ => (null, "", []),
        };
        if (line != null)
            Line(text, name == null ? line : $"{line}  #{name}", kind, live && keys.Length > 0 ? element : null, [name, .. keys]);
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Walk(child, names, text, live);
    }

    void Line(StringBuilder text, string line, string kind, object? target, string?[] keys)
    {
        if (target != null)
            _targets.Add((target, keys));
        text.AppendLine($"{(target != null ? $"[{_targets.Count}]" : ""),5} {kind} {line}");
    }

    Page TopPage()
    {
        var page = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page!;
        while (page is NavigationPage or Shell)
            page = page is NavigationPage nav ? nav.CurrentPage : ((Shell)page).CurrentPage;
        return page;
    }

    /// <summary>Carries out one line of input; returns what went wrong, or null.</summary>
    public string? Do(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "":
                return null;
            case "tap":
                return Ui.Invoke(() => Find(arg) is { } target ? Tap(target) : $"找不到：{arg}");
            case "type":
                var (key, value) = arg.Contains('=') ? (arg[..arg.IndexOf('=')].Trim(), arg[(arg.IndexOf('=') + 1)..]) : (arg, "");
                return Ui.Invoke(() =>
                {
                    if (Find(key) is not Entry entry) return $"找不到输入框：{key}";
                    entry.Text = value;
                    return null;
                });
            case "back":
                Ui.Invoke(Back);
                return null;
            case "quit":
                HasQuit = true;
                return null;
            default:
                return Help;
        }
    }

    public string? Tap(string key) => Do($"tap {key}");
    public string? Type(string key, string value) => Do($"type {key}={value}");

    /// <summary>A target by its number on the last screen, else by x:Name or text on the screen now.</summary>
    object? Find(string key)
    {
        if (int.TryParse(key, out var n) && n >= 1 && n <= _targets.Count)
            return _targets[n - 1].Target;
        Render();
        return _targets.FirstOrDefault(t => t.Keys.Contains(key)).Target;
    }

    string? Tap(object target)
    {
        switch (target)
        {
            case (Dialog dialog, string button):
                Dialogs.Remove(dialog);
                dialog.Answer(button);
                return null;
            case ShellContent tab:
                _ = Shell.Current.GoToAsync($"//{tab.Route}");
                return null;
            case Button button:
                // A tap on a disabled button returns a message here; on a phone the tap would
                // simply do nothing.
                if (!button.IsEnabled) return $"按钮不可用：{button.Text}";
                button.SendClicked();
                return null;
        }
        for (var element = target as Element; element != null; element = element.Parent)
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                SendTapped.Invoke(tap, [view, null]);
                return null;
            }
        return "这里点了没有反应";
    }

    /// <summary>Android's back button: the page on top may handle it; otherwise the app leaves the screen.</summary>
    void Back()
    {
        var page = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page!;
        // When no page handles back, Android's default would close the activity; here that shows
        // only as HasQuit.
        if (!page.SendBackButtonPressed())
            HasQuit = true;
    }
}
