using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows;
using BelroRix.Ipc;

namespace BelroRix.Tray;

/// <summary>
/// One tray per user. A second start with a <c>cz.nic.hedgehog://</c> URL (the sign-in hand-off)
/// passes the URL to the running tray over a per-user pipe and exits; the running tray raises
/// <see cref="DeepLinkReceived"/> on the UI thread. A notification-area icon reopens the window.
/// </summary>
public partial class App : Application
{
    public static event Action<string>? DeepLinkReceived;

    private static readonly string InstanceName = "BelroRix.Tray." + WindowsIdentity.GetCurrent().User?.Value;
    private Mutex? _instance;
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var link = e.Args.FirstOrDefault(a => a.StartsWith(DeepLink.Scheme + ":", StringComparison.OrdinalIgnoreCase));
        _instance = new Mutex(true, @"Local\" + InstanceName, out var first);
        if (!first)
        {
            if (link is not null) HandToRunningTray(link);
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        _ = ReceiveDeepLinksAsync();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Exit", null, (_, _) => Shutdown());
        // A plain stock icon stands in until the product has its own art.
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "BelroRix",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.MouseClick += (_, args) =>
        {
            if (args.Button != System.Windows.Forms.MouseButtons.Left) return;
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
            window.RequestBackendRefresh();
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trayIcon?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    private static void HandToRunningTray(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(link);
        }
        catch (Exception ex)
        {
            TrayLog.Error("could not hand the deep link to the running tray", ex);
        }
    }

    /// <summary>Runs on the UI thread: each await resumes on the dispatcher.</summary>
    private async Task ReceiveDeepLinksAsync()
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                if (await reader.ReadLineAsync() is { } url)
                    DeepLinkReceived?.Invoke(url);
            }
            catch (Exception ex)
            {
                TrayLog.Error("deep-link pipe failed", ex);
                await Task.Delay(1000);
            }
        }
    }
}
