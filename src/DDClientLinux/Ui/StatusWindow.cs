using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.Ui;

/// <summary>
/// What the customer sees when they click the IXRORIO icon.
///
/// It shows what the agent reports over the local socket: whether the service is
/// running and connected, this computer's ID and temporary code, the trusted
/// companies and whether an unattended password is set. When the service is off
/// it offers "Turn on IXRORIO Remote", which asks for an administrator's password.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class StatusWindow : Window
{
    private static readonly IBrush Dim   = new SolidColorBrush(Color.FromRgb(150, 150, 160));
    private static readonly IBrush Good  = new SolidColorBrush(Color.FromRgb(120, 220, 140));
    private static readonly IBrush Wait  = new SolidColorBrush(Color.FromRgb(230, 190, 60));

    private readonly Action<string> _log;
    private readonly TextBlock _state, _id, _code;
    private readonly StackPanel _details, _trusted;
    private readonly Button _turnOn;
    private readonly TextBox _pw1, _pw2;
    private readonly TextBlock _pwState, _pwHint, _pwResult;
    private readonly Button _pwSet, _pwRemove;
    private bool _pwRemoveArmed;

    public StatusWindow(WindowIcon icon, Action<string> log)
    {
        _log = log;

        Title = "IXRORIO Remote";
        Icon = icon;
        CanResize = false;
        // The content decides the size.
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(24), MinWidth = 340 };

        panel.Children.Add(new TextBlock { Text = "IXRORIO Remote", FontSize = 20, FontWeight = FontWeight.Bold });

        _state = new TextBlock { Margin = new Thickness(0, 4, 0, 18), TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        panel.Children.Add(_state);

        // Shown only when the service is off.
        _turnOn = new Button { Content = "Turn on IXRORIO Remote", Margin = new Thickness(0, 0, 0, 18), IsVisible = false };
        _turnOn.Click += (_, _) => TurnOn();
        panel.Children.Add(_turnOn);

        _details = new StackPanel();
        _details.Children.Add(new TextBlock { Text = "This computer's ID", Foreground = Dim });
        _id = new TextBlock { FontSize = 26, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 12) };
        _details.Children.Add(_id);
        _details.Children.Add(new TextBlock { Text = "Temporary code", Foreground = Dim });
        _code = new TextBlock { FontSize = 26, FontWeight = FontWeight.Bold, FontFamily = new FontFamily("monospace") };
        _details.Children.Add(_code);
        _details.Children.Add(new TextBlock
        {
            Text = "Your technician may ask you for these to connect.",
            Foreground = Dim, Margin = new Thickness(0, 14, 0, 18),
        });

        _details.Children.Add(new TextBlock { Text = "Trusted companies", FontWeight = FontWeight.Bold });
        // The list is rebuilt wholesale whenever it changes, rather than keeping
        // widgets keyed and mutated. Lists with a handful of entries, and the
        // per-company button handlers are captured fresh on each rebuild.
        _trusted = new StackPanel { Margin = new Thickness(0, 6, 0, 18), Spacing = 6 };
        _details.Children.Add(_trusted);

        // ---- Unattended password -----------------------------------------
        //
        // Deliberately its own box and deliberately the last thing on the window:
        // it is the lowest-friction way onto the computer.
        _details.Children.Add(new TextBlock { Text = "Unattended password", FontWeight = FontWeight.Bold });
        _details.Children.Add(new TextBlock
        {
            Text = "Lets your technician connect without you clicking Accept. "
                 + "Only give this password to people you fully trust.",
            Foreground = Wait, TextWrapping = TextWrapping.Wrap, MaxWidth = 380,
            Margin = new Thickness(0, 4, 0, 8),
        });

        _pwState = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
        _details.Children.Add(_pwState);

        _pw1 = new TextBox { PasswordChar = '•', PlaceholderText = "New password (8+ characters)", Margin = new Thickness(0, 0, 0, 6) };
        _pw2 = new TextBox { PasswordChar = '•', PlaceholderText = "Type it again", Margin = new Thickness(0, 0, 0, 6) };
        // Nothing is saved until the customer decides to save it, so nothing is
        // sent while they're still typing.
        _pw1.TextChanged += (_, _) => PasswordTyped();
        _pw2.TextChanged += (_, _) => PasswordTyped();
        _details.Children.Add(_pw1);
        _details.Children.Add(_pw2);

        _pwHint = new TextBlock { Foreground = Dim, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Margin = new Thickness(0, 0, 0, 6) };
        _details.Children.Add(_pwHint);

        _pwSet = new Button { Content = "Set password", IsEnabled = false };
        _pwSet.Click += (_, _) => SetPassword();
        _pwRemove = new Button { Content = "Remove password", IsVisible = false };
        _pwRemove.Click += (_, _) => RemovePassword();
        var pwRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        pwRow.Children.Add(_pwSet);
        pwRow.Children.Add(_pwRemove);
        _details.Children.Add(pwRow);

        _pwResult = new TextBlock { Margin = new Thickness(0, 8, 0, 18), TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        _details.Children.Add(_pwResult);

        panel.Children.Add(_details);

        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Hide();
        panel.Children.Add(close);

        Content = panel;

        // The red X hides the window rather than quitting — the service keeps
        // running.
        Closing += (_, e) => { e.Cancel = true; Hide(); };

        // UiClient raises these events on its own background thread, so each handler posts to the
        // UI thread before touching any control.
        UiClient.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        UiClient.PasswordResult += (ok, reason) => Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowPasswordResult(ok, reason));

        // This draws the current state at once rather than waiting for the first event, which may
        // never come if the service stays down.
        Refresh();
    }

    // ------------------------------------------------------------------
    // Unattended password
    // ------------------------------------------------------------------

    /// <summary>The problem with the typed passwords, or null if they are OK to save.</summary>
    private string? PasswordIssue()
    {
        var a = _pw1.Text ?? ""; var b = _pw2.Text ?? "";
        // An empty first box counts as no problem, so no hint is shown; Set stays disabled through
        // the length checks in UpdatePasswordControls.
        if (a.Length == 0) return null;
        var problem = UnattendedStore.Problem(a);
        if (problem != null) return problem;
        // A mismatch is only reported once the second box has text, so the hint does not complain
        // while the first box is still being typed.
        if (b.Length > 0 && a != b) return "The two passwords don't match.";
        return null;
    }

    private void PasswordTyped()
    {
        // A result from the last attempt is stale the moment anything changes.
        if ((_pw1.Text ?? "").Length + (_pw2.Text ?? "").Length > 0) _pwResult.Text = "";   // TextChanged comes after ShowPasswordResult empties the boxes
        UpdatePasswordControls();
    }

    private void UpdatePasswordControls()
    {
        var a = _pw1.Text ?? ""; var b = _pw2.Text ?? "";
        var issue = PasswordIssue();
        _pwHint.Text = issue ?? "";
        _pwSet.IsEnabled = a.Length > 0 && b.Length > 0 && issue == null && !LockedBySession();
    }

    /// <summary>
    /// True while a technician is actually connected. Greying the button is so the
    /// customer is not invited to type a new password that will not be taken.
    /// </summary>
    private static bool LockedBySession() => UiClient.State?.Session == true;

    private void SetPassword()
    {
        // PasswordIssue passes an empty second box, so the explicit equality check below is what
        // makes both boxes agree.
        if (PasswordIssue() != null) return;
        var pw = _pw1.Text ?? "";
        if (pw.Length == 0 || pw != _pw2.Text) return;

        // The button stays disabled until ShowPasswordResult or the next keystroke or Refresh
        // re-evaluates it, so a second click cannot send a second request while one is in flight.
        _pwSet.IsEnabled = false;
        _pwResult.Foreground = Dim;
        _pwResult.Text = "Saving…";
        _log("[UI] The customer asked to set the unattended password.");
        UiClient.SendSetPassword(pw);
    }

    private void RemovePassword()
    {
        // Two clicks, so removing the password is not one misdirected click away.
        if (!_pwRemoveArmed)
        {
            _pwRemoveArmed = true;
            _pwRemove.Content = "Click again to remove it";
            // This disarms after 4 s, so a second click later than that starts over at the first
            // step.
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                _pwRemoveArmed = false;
                _pwRemove.Content = "Remove password";
            }, TimeSpan.FromSeconds(4));
            return;
        }
        _pwRemoveArmed = false;
        _pwRemove.Content = "Remove password";
        _log("[UI] The customer asked to remove the unattended password.");
        UiClient.SendClearPassword();
    }

    private void ShowPasswordResult(bool ok, string reason)
    {
        if (ok)
        {
            // Clear the boxes, so a second click cannot set the same password twice
            // and so the secret leaves the widget.
            _pw1.Text = ""; _pw2.Text = "";
            _pwResult.Foreground = Good;
            _pwResult.Text = "✓ Done.";
        }
        else
        {
            _pwResult.Foreground = Wait;
            // An empty reason from the service falls back to a generic message.
            _pwResult.Text = reason.Length > 0 ? reason : "That could not be done.";
        }
        UpdatePasswordControls();
    }

    private void Refresh()
    {
        var s = UiClient.State;
        bool up = UiClient.Reachable && s != null;

        // This keys on the socket alone, so the Turn on button stays hidden while connected but
        // still waiting for the first state message.
        _turnOn.IsVisible = !UiClient.Reachable;

        // Until the agent answers, or when it answers for a different computer,
        // there is no honest ID/code to show.
        bool showDetails = up && s!.Yours == true;
        _details.IsVisible = showDetails;

        if (!UiClient.Reachable)
        {
            _state.Text = "● IXRORIO Remote is turned off. Your technician cannot connect until you turn it on.";
            _state.Foreground = Wait;
            return;
        }
        if (s == null)
        {
            _state.Text = "● Starting…";
            _state.Foreground = Wait;
            return;
        }
        if (s.Yours != true)
        {
            _state.Text = "● IXRORIO Remote is running. Another person's desktop is on this computer's screen right now.";
            _state.Foreground = Dim;
            return;
        }

        if (s.Session == true) { _state.Text = "● A technician is connected to this computer"; _state.Foreground = Good; }
        else if (s.Connected == true) { _state.Text = "● Ready — connected to PriviRen"; _state.Foreground = Good; }
        else { _state.Text = "● Connecting to PriviRen…"; _state.Foreground = Wait; }

        _id.Text = string.IsNullOrEmpty(s.Id) ? "—" : s.Id;
        _code.Text = string.IsNullOrEmpty(s.Code) ? "—" : s.Code;

        // A missing list is drawn the same as an empty one.
        RefreshTrusted(s.Trusted ?? new());

        // While a technician is connected the password box changes nothing.
        bool hasPw = s.PasswordSet == true;
        bool locked = s.Session == true;
        _pwState.Text = locked ? "🔒 Locked while a technician is connected."
            : hasPw ? "● A password is set."
            : "No password is set — every connection asks you first.";
        _pwState.Foreground = locked ? Wait : hasPw ? Good : Dim;
        _pwRemove.IsVisible = hasPw;
        _pwRemove.IsEnabled = !locked;
        // Both boxes are locked together; Set is handled by UpdatePasswordControls, which also
        // checks the session.
        _pw1.IsEnabled = _pw2.IsEnabled = !locked;
        UpdatePasswordControls();
    }

    /// <summary>
    /// This is the signature of the list currently drawn; it starts as the signature of an empty
    /// list.
    /// </summary>
    private string _trustedShown = "";

    private void RefreshTrusted(List<UiTrusted> list)
    {
        // Rebuilding on every state message would also rebuild while a customer is
        // in the middle of a click. React only when the list actually changes.
        string sig = string.Join("\n", list.Select(r => r.Id + "\t" + r.Name + "\t" + r.Since));
        // An empty list also gives "", so without the count check the "None" line would never be
        // drawn the first time.
        if (sig == _trustedShown && _trusted.Children.Count > 0) return;
        _trustedShown = sig;

        _trusted.Children.Clear();
        if (list.Count == 0)
        {
            _trusted.Children.Add(new TextBlock { Text = "None — every connection asks you first.", Foreground = Dim });
            return;
        }
        foreach (var r in list)
        {
            var row = new DockPanel();
            var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Center };
            // The ID is copied so each Remove button sends its own company's ID.
            var id = r.Id;
            remove.Click += (_, _) => UiClient.SendTrustRemove(id);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);

            var who = new StackPanel();
            // A name that is only whitespace is treated as no name.
            who.Children.Add(new TextBlock { Text = r.Name.Trim().Length > 0 ? r.Name : "(unnamed company)" });
            who.Children.Add(new TextBlock { Text = "Trusted since " + (r.Since.Length > 0 ? r.Since : "?"), Foreground = Dim, FontSize = 12 });
            row.Children.Add(who);

            _trusted.Children.Add(row);
        }
    }

    private void TurnOn()
    {
        // /bin/systemctl is used whenever /usr/bin/systemctl is not present.
        string systemctl = File.Exists("/usr/bin/systemctl") ? "/usr/bin/systemctl" : "/bin/systemctl";
        try
        {
            _log("[UI] The customer chose Turn on — asking for an administrator's password.");
            // ArgumentList passes each argument separately to pkexec, with no shell parsing or
            // quoting.
            var psi = new ProcessStartInfo("pkexec") { UseShellExecute = false };
            psi.ArgumentList.Add(systemctl);
            psi.ArgumentList.Add("start");
            psi.ArgumentList.Add("priviren-rc-agent.service");
            var p = Process.Start(psi);
            // When no process is started, nothing is logged and nothing waits.
            if (p == null) return;
            // The wait runs off the UI thread, so the window stays responsive while the password
            // prompt is open. The window itself learns of the started service through UiClient
            // reconnecting, not from here.
            Task.Run(() =>
            {
                p.WaitForExit();
                _log(p.ExitCode == 0
                    ? "[UI] The service was started."
                    : $"[UI] The service was not started (pkexec exit {p.ExitCode} — password box cancelled?).");
                // Released once its exit code is read, so no attempt keeps its handle to finalization.
                p.Dispose();
            });
        }
        catch (Exception e)
        {
            _log("[UI] Could not ask to start the service: " + e.Message);
        }
    }
}
