using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using VaLink.Core;

namespace Tests;

/// <summary>
/// Runs test bodies on one UI thread with a message loop, as the program does; answers the
/// message boxes that the forms raise and keeps their texts.
/// </summary>
public static class Ui
{
    private static readonly SynchronizationContext Context = StartLoop();
    public static readonly List<string> Dialogs = [];
    public static DialogResult Answer = DialogResult.No;

    private static SynchronizationContext StartLoop()
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            context = SynchronizationContext.Current;
            var answering = new System.Windows.Forms.Timer { Interval = 100 };
            answering.Tick += (_, _) => AnswerDialogs();
            answering.Start();
            ready.Set();
            // The tray's exit ends the loop, as it ends the program; the tests go on in a new one.
            while (true) Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    /// <summary>Keeps the text of each modal dialog (a message box, or the text boxes of another form), then answers it.</summary>
    private static void AnswerDialogs()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
        {
            var text = form.GetType().Name == "MessageBoxForm"
                ? (string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)
                : string.Join("\n", Descendants(form).OfType<TextBox>().Select(b => b.Text));
            lock (Dialogs) Dialogs.Add(text);
            form.DialogResult = Answer;
        }
    }

    private static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => Descendants(x).Prepend(x));

    /// <summary>What a user's click on the control does.</summary>
    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [EventArgs.Empty]);

    public static List<string> TakeDialogs()
    {
        lock (Dialogs)
        {
            var seen = Dialogs.ToList();
            Dialogs.Clear();
            return seen;
        }
    }

    public static void Run(Func<Task> body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Context.Post(async _ =>
        {
            try { await body(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        }, null);
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the test body did not finish");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static FieldInfo Field(Type? type, string name) =>
        type!.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? Field(type.BaseType, name);

    public static T Get<T>(object target, string field) => (T)Field(target.GetType(), field).GetValue(target)!;

    public static void Set(object target, string field, object value) => Field(target.GetType(), field).SetValue(target, value);

    /// <summary>Calls a private method; a void one counts as done at once.</summary>
    public static Task Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args) as Task ?? Task.CompletedTask;

    public static string Toast(Form form) => Get<Label>(form, "_toast").Text;
}

/// <summary>The stand-in server that `run.sh test` starts, and fresh accounts on it.</summary>
public static class Stub
{
    public const string Test = "http://127.0.0.1:9480";
    private static readonly HttpClient Http = new();
    private static int _count;

    public static string Post(string path) => Http.PostAsync(Test + path, null).Result.Content.ReadAsStringAsync().Result;

    public static Task<string> CodeAsync(string captchaId) => Http.GetStringAsync(Test + "/stub/captcha/" + captchaId);

    public static async Task<(string Id, string Code)> CaptchaAsync(CentralClient api)
    {
        var captcha = await api.CaptchaAsync();
        return (captcha.Id, await CodeAsync(captcha.Id));
    }

    /// <summary>A session in a fresh data folder, signed up as a new account (with the free trial when asked).</summary>
    public static async Task<Session> NewAccountAsync(bool trial = false, string password = "secret1")
    {
        var session = NewSession();
        var name = $"user{Environment.TickCount}-{Interlocked.Increment(ref _count)}";
        var (id, code) = await CaptchaAsync(session.Api);
        var (ok, error) = await session.LoginAsync(name, password, id, code, register: true);
        Assert.True(ok, error);
        if (trial) await session.Api.CreateOrderAsync(session.Settings.Token, 1);
        await session.RefreshMeAsync();
        return session;
    }

    public static async Task<Session> UnifiedAsync(string name = "demo@uc", string password = "demo123")
    {
        var session = NewSession();
        var (id, code) = await CaptchaAsync(session.Api);
        var (ok, error) = await session.UcLoginAsync(name, password, id, code);
        Assert.True(ok, error);
        return session;
    }

    /// <summary>Each test keeps its settings apart: a new HOME-like data folder.</summary>
    public static Session NewSession()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "valink-" + Guid.NewGuid()));
        return new Session(Settings.Load(), Secrets.Load());
    }
}
