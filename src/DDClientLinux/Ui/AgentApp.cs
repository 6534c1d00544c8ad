/*
 * Runs the Avalonia desktop side of the agent: a dark Fluent theme, a tray icon with Show and Exit
 * menu items, a status window, a consent box and an exit confirmation box. Signals from UiClient,
 * the single-instance socket and SIGTERM are each posted to the UI thread with
 * Dispatcher.UIThread.Post before they touch a window. The tray icon's image and tooltip are
 * recomputed from UiClient.Reachable and UiClient.State on each change, with one image per state
 * loaded on first use and cached. SetLog and ShowAtStart are read during framework start-up, so
 * they must be set before it.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace PriviRen.RC.DDClientLinux.Ui;

/// <summary>The desktop shell for the IXRORIO Remote agent: the tray icon and
/// the windows a customer sees when the agent runs on a desktop.</summary>
[SupportedOSPlatform("linux")]
sealed partial class AgentApp : Application
{
    /// <summary>The log sink, handed in by the entry point before
    /// <c>Run</c>. A static because the constructor is the framework's.</summary>
    static System.Action<string> s_log = _ => { };
    /// <summary>
    /// Replaces the no-op default, so anything logged before this call is dropped.
    /// </summary>
    public static void SetLog(System.Action<string> log) => s_log = log;

    /// <summary>True when the status window is to be shown at start.</summary>
    public static bool ShowAtStart;

    /// <summary>
    /// The launcher icon, reused by every window and as the tray fallback when a state's own image
    /// is missing; null if its resource is absent or fails to load.
    /// </summary>
    WindowIcon? _icon;
    /// <summary>
    /// Keyed by state key; a null entry records a missing or failed image so that resource is not
    /// looked up again on each change.
    /// </summary>
    readonly Dictionary<string, WindowIcon?> _trayIcons = [];
    TrayIcon? _tray;
    /// <summary>
    /// Created on the first ShowStatus and reused after that.
    /// </summary>
    StatusWindow? _status;
    /// <summary>
    /// The consent box currently open, or null once it has closed or been withdrawn.
    /// </summary>
    ConsentWindow? _consent;
    /// <summary>
    /// Kept for the life of the app; disposing the registration would remove the SIGTERM handler.
    /// </summary>
    PosixSignalRegistration? _onTerm;

    public override void Initialize()
    {
        // The dark variant is forced, whatever theme the desktop uses.
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Loaded first because the tray and every window take this icon.
        _icon = LoadIcon();

        var menu = new NativeMenu();
        var show = new NativeMenuItem("Show IXRORIO Remote");
        show.Click += (_, _) => ShowStatus();
        var exit = new NativeMenuItem("Exit IXRORIO Remote");
        exit.Click += (_, _) => ConfirmExit();
        menu.Items.Add(show);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(exit);

        _tray = new TrayIcon { Icon = _icon, ToolTipText = "IXRORIO Remote", Menu = menu };
        _tray.Clicked += (_, _) => ShowStatus();
        var trayIcons = new TrayIcons();
        trayIcons.Add(_tray);
        // Registers the tray with this application so the icon appears on the desktop.
        TrayIcon.SetIcons(this, trayIcons);

        // ApplyTrayState touches the tray, so the change is posted to the UI thread; the direct
        // call after it sets the first icon before any change fires.
        UiClient.Changed += () => Dispatcher.UIThread.Post(ApplyTrayState);
        ApplyTrayState();

        // Listened from the moment the desktop is up, so a launch that finds
        // this process already running reaches it at once.
        PriviRen.RC.DDClientLinux.Host.InstanceSocket.Listen(() => Dispatcher.UIThread.Post(ShowStatus), s_log);

        UiClient.ConsentOffered += fields =>
            Dispatcher.UIThread.Post(() => ShowConsent(fields));
        // The request ended on the agent side, so the box is closed without calling its callback
        // and no answer is sent back.
        UiClient.ConsentClosed += () =>
            Dispatcher.UIThread.Post(() =>
            {
                _consent?.CloseWithoutAnswering();
                _consent = null;
            });

        _onTerm = PosixSignalRegistration.Create(
            PosixSignal.SIGTERM, ctx =>
            {
                // Cancelling the default termination lets Quit run on the UI thread instead of the
                // process stopping at once.
                ctx.Cancel = true;
                Dispatcher.UIThread.Post(() => Quit("stopped by the system", false));
            });

        s_log("[UI] IXRORIO Remote's tray icon and windows are up.");
        // Started only after every handler above is attached, so events it raises find them in
        // place.
        UiClient.Start(s_log);
        if (ShowAtStart)
        {
            ShowStatus();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The launcher's icon.</summary>
    static WindowIcon? LoadIcon()
    {
        // Any failure is logged and turned into null; a missing resource gives null without a log
        // line.
        try
        {
            using var stream = typeof(AgentApp).Assembly
                .GetManifestResourceStream("ixrorio-remote.png");
            return stream is null ? null : new WindowIcon(stream);
        }
        catch (System.Exception ex)
        {
            s_log($"[UI] icon: {ex.Message}");
            return null;
        }
    }

    /// <summary>The tray icon and tooltip follow the agent's state.</summary>
    void ApplyTrayState()
    {
        if (_tray is null)
        {
            return;
        }

        string stateKey;
        string tooltip;
        // The first matching case wins. Unreachable gives "offline" whatever the state; reachable
        // with State null gives "warning"; with Yours true, Session not true and Connected true
        // gives "connected" and "IXRORIO Remote is ready".
        switch (UiClient.Reachable, UiClient.State)
        {
            case (false, _):
                stateKey = "offline";
                tooltip = "IXRORIO Remote is turned off";
                break;
            case (_, null):
                stateKey = "warning";
                tooltip = "IXRORIO Remote is starting…";
                break;
            // "is not true" covers both false and null.
            case var (_, s) when s.Yours is not true:
                stateKey = "ready";
                tooltip = "IXRORIO Remote is running";
                break;
            case var (_, s) when s.Session is not true:
                stateKey = s.Connected is true ? "connected" : "warning";
                tooltip = s.Connected is true ? "IXRORIO Remote is ready" : "Connecting to PriviRen…";
                break;
            default:
                stateKey = "active";
                tooltip = "A technician is connected";
                break;
        }

        if (!_trayIcons.TryGetValue(stateKey, out WindowIcon? icon))
        {
            try
            {
                using Stream? src = typeof(AgentApp).Assembly
                    .GetManifestResourceStream($"tray-{stateKey}.png");
                icon = src is null ? null : new WindowIcon(src);
            }
            catch (System.Exception ex)
            {
                s_log($"[UI] tray icon '{stateKey}': {ex.Message}");
            }
            // Stored even when null, so a failed image is tried only once.
            _trayIcons[stateKey] = icon;
        }

        // Falls back to the launcher icon when this state has no image.
        _tray.Icon = icon ?? _icon;
        _tray.ToolTipText = tooltip;
    }

    void ShowStatus()
    {
        _status ??= new StatusWindow(_icon, s_log);
        _status.Show();
        _status.Activate();
    }

    void ShowConsent(Dictionary<string, string> fields)
    {
        // A new offer replaces an open box without answering the old one.
        _consent?.CloseWithoutAnswering();
        _consent = new ConsentWindow(fields, (result, trust) =>
        {
            s_log($"[UI] The customer answered the Accept box: {result}"
                + $"{(trust ? ", and ticked Trust this company" : "")}.");
            UiClient.SendConsent(result, trust);
        }, _icon);
        // Clears the field however the box closes: answered, timed out, withdrawn or shut by the
        // window manager.
        _consent.Closed += (_, _) => _consent = null;
        _consent.Show();
        _consent.Activate();
    }

    void ConfirmExit()
    {
        var box = new Window
        {
            Title = "Exit IXRORIO Remote",
            Icon = _icon,
            Topmost = true,
            CanResize = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        // Comparing with true means a null State or Session picks the second message.
        string body = UiClient.State?.Session == true
            ? "A technician is connected right now — exiting ends their session."
            : "Your technician will not be able to connect until you turn IXRORIO Remote on again.";

        var exitButton = new Button { Content = "Exit" };
        // IsDefault makes Enter keep the agent running rather than exit.
        var keepButton = new Button { Content = "Keep running", IsDefault = true };
        exitButton.Click += (_, _) =>
        {
            // The box is closed before Quit, so it does not linger during shutdown.
            box.Close();
            Quit("the customer chose Exit", true);
        };
        keepButton.Click += (_, _) => box.Close();

        box.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Spacing = 14,
            MaxWidth = 420,
            Children =
            {
                new TextBlock { Text = "Exit IXRORIO Remote?", FontSize = 18, FontWeight = FontWeight.Bold },
                new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { keepButton, exitButton },
                },
            },
        };

        box.Show();
        box.Activate();
    }
}
