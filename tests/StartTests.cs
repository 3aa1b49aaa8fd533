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
        var session = Stub.NewSession();
        session.Settings.Language = "ru";
        session.Settings.Theme = "dark";
        session.Settings.Save();

        var started = Program.Start();
        using var main = new MainForm(started);

        Assert.Equal("ru", I18n.Lang);
        Assert.Equal(I18n.T("disconnected"), Ui.Get<Label>(main, "_status").Text);
        Assert.NotEqual("Disconnected", Ui.Get<Label>(main, "_status").Text);
        Assert.True(Theme.IsDark);
        Assert.Equal(Theme.Bg, main.BackColor);
        I18n.Set("en");
        Theme.SetMode("light");
    });
}
