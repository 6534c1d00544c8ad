using Avalonia.Controls.ApplicationLifetimes;

namespace PriviRen.RC.DDClientLinux.Ui;

sealed partial class AgentApp
{
    /// <summary>Ends the helper: tells the service to stop too when the customer chose Exit, takes
    /// the windows and the tray icon down and ends the desktop lifetime, which returns from Main.</summary>
    public void Quit(string why, bool tellService)
    {
        s_log($"[UI] Quitting — {why}.");
        if (tellService) UiClient.SendExit();
        _consent?.CloseWithoutAnswering();
        _consent = null;
        // The status window only hides when closed; the lifetime's shutdown takes it down.
        _status?.Hide();
        if (_tray is not null) _tray.IsVisible = false;
        _onTerm?.Dispose();
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        // The log file's writer is a background thread; what it still holds would be lost at exit.
        PriviRen.RC.DDClientLinux.Host.AsyncFileLog.Shutdown(2000);
    }
}
