using System.Collections.Concurrent;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintApp.Tests;

/// <summary>
/// Drives the program's windows in tests: every step runs on one UI thread, reaches the window's
/// private members as its own handlers do, and answers the dialogs and message boxes a step opens.
/// </summary>
internal static class Ui
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            foreach (var action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs a test body on the UI thread with a fresh, empty data folder. A window left open for
    /// 30 seconds is cancelled and fails the test, as does an exception in a handler.
    /// </summary>
    public static void Run(Action body)
    {
        Exception error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            var opened = new Dictionary<Form, DateTime>();
            var watchdog = new System.Windows.Forms.Timer { Interval = 1000 };
            watchdog.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    if (!opened.ContainsKey(form)) opened[form] = DateTime.UtcNow;
                    else if (DateTime.UtcNow - opened[form] > TimeSpan.FromSeconds(30))
                    {
                        error ??= new TimeoutException("window left open: " + Describe(form));
                        form.DialogResult = DialogResult.Cancel;
                    }
                }
            };
            ThreadExceptionEventHandler onError = (s, e) => error ??= e.Exception;
            Application.ThreadException += onError;
            try
            {
                var dataHome = Path.Combine(Path.GetTempPath(), "printapp-tests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dataHome);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataHome);
                watchdog.Start();
                body();
            }
            catch (Exception ex) { error ??= ex; }
            finally
            {
                watchdog.Dispose();
                Application.ThreadException -= onError;
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                done.Set();
            }
        });
        done.Wait();
        if (error != null) throw new Exception(error.Message, error);
    }

    public static T Get<T>(object target, string name)
    {
        var type = target as Type ?? target.GetType();
        var instance = target is Type ? null : target;
        for (; type != null; type = type.BaseType)
        {
            var field = type.GetField(name, Members);
            if (field != null) return (T)field.GetValue(instance);
            var property = type.GetProperty(name, Members);
            if (property != null) return (T)property.GetValue(instance);
        }
        throw new MissingMemberException(name);
    }

    public static void Set(object target, string name, object value)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, Members);
            if (field != null) { field.SetValue(target, value); return; }
        }
        throw new MissingMemberException(name);
    }

    /// <summary>Calls a private method the way the program's own handlers call it.</summary>
    public static object Call(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        var method = type.GetMethods(Members).First(m => m.Name == name && m.GetParameters().Length == args.Length
            && m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
        try
        {
            return method.Invoke(target is Type ? null : target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>Creates a private nested enum value of the window, e.g. RegisteredPrintView.Check.</summary>
    public static object Enum(Type owner, string enumName, string value)
    {
        return System.Enum.Parse(owner.GetNestedType(enumName, Members), value);
    }

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var grandChild in All(child)) yield return grandChild;
        }
    }

    /// <summary>Finds a control by its Name, or else by its Text.</summary>
    public static T Find<T>(Control root, string nameOrText) where T : Control
    {
        var controls = All(root).OfType<T>().ToList();
        return controls.FirstOrDefault(c => c.Name == nameOrText)
               ?? controls.FirstOrDefault(c => c.Text == nameOrText)
               ?? throw new InvalidOperationException($"no {typeof(T).Name} '{nameOrText}' in {root.GetType().Name}");
    }

    public static void Click(Control root, string nameOrText) => Find<Button>(root, nameOrText).PerformClick();

    public static void Type(Control root, string nameOrText, string text) => Find<Control>(root, nameOrText).Text = text;

    /// <summary>Pumps the message queue until the condition holds.</summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Runs a step and answers each modal window it opens, in order, with the next answer, pumping
    /// until every answer is used. Returns what each window said: its caption and, for a message
    /// box, its text. A window with no answer left is cancelled and reported as unexpected.
    /// </summary>
    public static List<string> Modal(Action step, params Action<Form>[] answers)
    {
        var said = new List<string>();
        var pending = new Queue<Action<Form>>(answers);
        var handled = new HashSet<Form>();
        var busy = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            if (busy) return;
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !handled.Contains(f));
            if (form == null) return;
            handled.Add(form);
            said.Add(Describe(form));
            busy = true;
            try
            {
                if (pending.Count > 0) pending.Dequeue()(form);
                else { said.Add("unexpected"); form.DialogResult = DialogResult.Cancel; }
            }
            finally { busy = false; }
        };
        timer.Start();
        step();
        WaitFor(() => pending.Count == 0);
        return said;
    }

    public static string Describe(Form form)
    {
        var text = form.GetType().GetFields(Members)
            .Where(f => f.FieldType == typeof(string) && f.Name.Contains("text"))
            .Select(f => f.GetValue(form) as string)
            .FirstOrDefault(t => !string.IsNullOrEmpty(t));
        return text == null ? form.Text : form.Text + ": " + text;
    }

    public static readonly Action<Form> Ok = form => form.DialogResult = DialogResult.OK;
    public static readonly Action<Form> Yes = form => form.DialogResult = DialogResult.Yes;
    public static readonly Action<Form> No = form => form.DialogResult = DialogResult.No;
    public static readonly Action<Form> Cancel = form => form.DialogResult = DialogResult.Cancel;

    /// <summary>An answer that fills a dialog's controls and then clicks one of its buttons.</summary>
    public static Action<Form> Fill(string button, params (string control, string text)[] values)
    {
        return form =>
        {
            foreach (var (control, text) in values) Type(form, control, text);
            Click(form, button);
        };
    }
}
