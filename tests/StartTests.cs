/*
 * Checks program start and the main window. Program.Start must restore the saved language and
 * theme and switch off a system proxy that was left on. The footer menus must change language and
 * theme and keep them across a restart. The tray must follow language and connection state and end
 * the program on exit. I18n and Theme are process-wide, so each test sets them back to English and
 * light, and the assembly attribute stops parallel runs over the shared UI thread, environment and
 * globals.
 */
using VaLink;
using VaLink.Core;
using VaLink.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class StartTests
{
    [Fact]
    public void Start_OpensMainWindowInSavedLanguageAndTheme() => Ui.Run(async () =>
    {
        // These settings are saved to the fresh folder before Start, which must read them back.
        var session = Stub.NewSession();
        session.Settings.Language = "ru";
        session.Settings.Theme = "dark";
        session.Settings.Save();
        // A connection that a crash left on: the proxy still points at a dead loopback listener.
        SystemProxy.Enable("127.0.0.1:9");

        // Start must switch the leftover proxy off.
        var started = Program.Start();
        Assert.False(SystemProxy.IsOn);
        using var main = new MainForm(started);

        Assert.Equal("ru", I18n.Lang);
        Assert.Equal(I18n.T("disconnected"), Ui.Get<Label>(main, "_status").Text);
        // Ruling out the English text shows the label really was translated.
        Assert.NotEqual("Disconnected", Ui.Get<Label>(main, "_status").Text);
        Assert.Equal(Theme.Bg, main.BackColor);
        // Brightness under 0.2 shows the dark palette is active, not merely that the form matches
        // Theme.Bg.
        Assert.True(Theme.Bg.GetBrightness() < 0.2);
        // Windows shutting down closes the program; only the user's own close just hides it.
        var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        // OnFormClosing is protected, so it is invoked by reflection; Cancel must stay false.
        typeof(Form).GetMethod("OnFormClosing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(main, [shutdown]);
        Assert.False(shutdown.Cancel);
        // Restores the globals for the tests that follow.
        I18n.Set("en");
        Theme.SetMode("light");
    });
}

public class MenuTests
{
    /// <summary>The context menu that MainForm has just opened.</summary>
    private static ContextMenuStrip OpenMenu()
    {
        // ToolStripManager keeps a private static list of weak references to every tool strip. The
        // last visible context menu among them is the one just opened.
        var all = (System.Collections.IEnumerable)typeof(ToolStripManager)
            .GetField("toolstrips", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        return all.Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
    }

    [Fact]
    public void LanguageAndThemeMenus_ChangeTheWindow_AndHoldAfterRestart() => Ui.Run(async () =>
    {
        var session = Stub.NewSession();
        session.Settings.Save();
        using (var main = new MainForm(Program.Start()))
        {
            main.Show();
            // The footer is the window's first child; its PillButtons at index 3 and 4 open the
            // language and theme menus.
            var footer = main.Controls[0].Controls.OfType<PillButton>().ToList();
            Ui.Click(footer[3]);
            OpenMenu().Items.Cast<ToolStripItem>().Single(i => i.Text == "Русский").PerformClick();
            Ui.Click(main.Controls[0].Controls.OfType<PillButton>().ToList()[4]);
            OpenMenu().Items.Cast<ToolStripItem>().Single(i => i.Text == I18n.T("theme_dark")).PerformClick();
            Assert.Equal(I18n.T("disconnected"), Ui.Get<Label>(main, "_status").Text);
            Assert.Equal("Отключено", Ui.Get<Label>(main, "_status").Text);
            main.ForceClose();
        }
        // The globals are reset before the restart, so the Russian language and dark theme can
        // only come back from the saved settings.
        I18n.Set("en");
        Theme.SetMode("light");

        using var restarted = new MainForm(Program.Start());
        Assert.Equal("ru", I18n.Lang);
        Assert.Equal(Theme.Bg, restarted.BackColor);
        Assert.True(Theme.Bg.GetBrightness() < 0.2);
        I18n.Set("en");
        Theme.SetMode("light");
        await Task.CompletedTask;
    });

    [Fact]
    public void Tray_FollowsLanguageAndConnection_ExitClosesTheProgram() => Ui.Run(async () =>
    {
        // A new account with the trial order, synced before connecting.
        var session = await Stub.NewAccountAsync(trial: true);
        await session.SyncSubscriptionAsync();
        var main = new MainForm(session);
        main.Show();
        using var tray = Program.CreateTray(session, main);
        Assert.Equal(I18n.T("tray_hint_idle"), tray.Text);
        Ui.Click(main.Controls[0].Controls.OfType<PillButton>().ToList()[3]);
        OpenMenu().Items.Cast<ToolStripItem>().Single(i => i.Text == "Español").PerformClick();
        var items = tray.ContextMenuStrip!.Items;
        Assert.Equal(["Mostrar ventana principal", "Iniciar sesión", "Salir"], items.Cast<ToolStripItem>().Select(i => i.Text));
        Assert.Equal("VaLink · Desconectado", tray.Text);

        await Ui.Call(main, "ToggleAsync");
        Assert.True(session.Vpn.IsConnected, session.Vpn.LastError);
        // A short pause lets the tray text catch up with the connection.
        await Task.Delay(200);
        Assert.Equal("VaLink · Conectado", tray.Text);
        // Item 2 is the exit entry: it must disconnect, close or hide the window and hide the tray
        // icon. Ui's loop then starts Application.Run again for later tests.
        items[2].PerformClick();
        Assert.False(session.Vpn.IsConnected);
        Assert.True(main.IsDisposed || !main.Visible);
        Assert.False(tray.Visible);
        I18n.Set("en");
    });
}
