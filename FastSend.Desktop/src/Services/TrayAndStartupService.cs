using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace FastSend.Desktop.Services;

/// <summary>
/// The notification-area icon (Open, Exit, balloon notifications) and the "start with Windows"
/// entry in the current user's Run key.
/// </summary>
public sealed class TrayAndStartupService : IDisposable
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "FastSend";

    private readonly Forms.NotifyIcon _icon;

    /// <summary>Shows and activates the main window; set by the start.</summary>
    public Action? BringToFrontRequested { get; set; }

    /// <summary>True once Exit was chosen, so closing the window quits instead of hiding it.</summary>
    public bool IsExiting { get; private set; }

    public TrayAndStartupService()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => BringToFrontRequested?.Invoke());
        menu.Items.Add("Exit", null, (_, _) =>
        {
            IsExiting = true;
            System.Windows.Application.Current.Shutdown();
        });

        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "FastSend",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => BringToFrontRequested?.Invoke();
    }

    public void ShowNotification(string title, string message, Forms.ToolTipIcon icon) =>
        _icon.ShowBalloonTip(5000, title, message, icon);

    public static void SetStartWithWindows(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
