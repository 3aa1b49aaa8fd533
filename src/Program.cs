using VaLink.Core;
using VaLink.UI;

namespace VaLink;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // A start by the URL scheme only hands the sign-in code to the running program.
        if (GoogleSignIn.HandOff(args)) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var session = Start();
        var main = new MainForm(session);
        using var tray = CreateTray(session, main);
        if (session.Settings.AutoLogin && session.IsLoggedIn)
            main.Shown += async (_, _) => await main.AfterLoginAsync();
        Application.Run(main);
    }

    /// <summary>Settings, language and theme, a system proxy left on by a crash, and the session.</summary>
    internal static Session Start()
    {
        var settings = Settings.Load();
        I18n.Set(settings.Language);
        Theme.SetMode(settings.Theme);
        SystemProxy.RestoreIfStale();
        return new Session(settings, Secrets.Load());
    }

    /// <summary>The tray icon: show the window, sign in, exit; its tooltip follows the connection.</summary>
    internal static NotifyIcon CreateTray(Session session, MainForm main)
    {
        var tray = new NotifyIcon { Icon = SystemIcons.Application, Visible = true };
        void ShowMain()
        {
            main.Show();
            main.WindowState = FormWindowState.Normal;
            main.Activate();
            main.RefreshState();
        }
        var menu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer() };
        menu.Items.Add(I18n.T("show_window"), null, (_, _) => ShowMain());
        menu.Items.Add(I18n.T("login"), null, (_, _) => { ShowMain(); main.PromptLogin(); });
        menu.Items.Add(I18n.T("exit"), null, (_, _) =>
        {
            // Disconnecting restores the system proxy before the program ends.
            session.Vpn.Disconnect();
            tray.Visible = false;
            main.ForceClose();
            Application.Exit();
        });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => ShowMain();
        void Hint() => tray.Text = I18n.T(session.Vpn.IsConnected ? "tray_hint_connected" : "tray_hint_idle");
        Hint();
        I18n.Changed += () =>
        {
            menu.Items[0].Text = I18n.T("show_window");
            menu.Items[1].Text = I18n.T("login");
            menu.Items[2].Text = I18n.T("exit");
            Hint();
        };
        session.Changed += () =>
        {
            if (main.IsDisposed) return;
            if (main.InvokeRequired) main.BeginInvoke(Hint); else Hint();
        };
        return tray;
    }
}
