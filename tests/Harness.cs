using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Reaches the programs' private classes, runs their UI on a thread of its own and answers their boxes.
internal static class Harness {
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    internal static readonly Assembly Connect = Assembly.Load("OpenCode Connect");
    internal static readonly Assembly Setup = Assembly.Load("OpenCodeAddOnSetup");

    internal static Type Type(this Assembly assembly, string name) { return assembly.GetType(name, true); }

    internal static object Call(this Type type, string name, object target, params object[] args) {
        try { return type.GetMethod(name, Any).Invoke(target, args); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    internal static object Get(this object target, string field) { return target.GetType().GetField(field, Any).GetValue(target); }

    internal static object Make(Type type, params object[] args) { return Activator.CreateInstance(type, Any, null, args, null); }

    // A valid ticket for this process's executable, with the given fields changed (null removes one).
    internal static string Ticket(params string[] changes) {
        Dictionary<string, object> fields = new Dictionary<string, object> {
            { "origin", "https://ai.example.test/" }, { "protocol", "1" }, { "proof", "temp-" + new string('a', 32) },
            { "token", new string('b', 64) }, { "version", Connect.Type("OpenCodeConnect").Call("Hash", null, Application.ExecutablePath) }, { "session", "7" }
        };
        for (int i = 0; i < changes.Length; i += 2)
            if (changes[i + 1] == null) fields.Remove(changes[i]); else fields[changes[i]] = changes[i + 1];
        return new JavaScriptSerializer().Serialize(fields);
    }

    internal static void WaitFor(Func<bool> condition, int milliseconds = 20000) {
        for (DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds); !condition(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    internal static string[] Sessions() { return Directory.GetDirectories(Path.GetTempPath(), "OpenCode-session-*"); }

    // Waits for the message box with this caption, clicks its button and returns the box's text.
    internal static string Answer(string caption, string button = "OK") {
        Form box = null;
        WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == caption)) != null);
        string text = (string)box.Get("msgbox_text");
        box.Invoke(new Action(((Button[])box.Get("buttons")).First(b => b != null && b.Text == button).PerformClick));
        return text;
    }

    internal static int Run(string file, string arguments) {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) {
            process.WaitForExit(); return process.ExitCode;
        }
    }

    internal static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "opencode-test-" + Guid.NewGuid().ToString("N"))).FullName; }
}

// A job on the tests' one UI thread: makes its object there, then runs it until its work is done. Mono's X11
// driver posts the quit of every message loop to the first UI thread, so all loops must run on that one.
internal sealed class UiThread {
    private static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();
    private readonly ManualResetEventSlim ready = new ManualResetEventSlim(), ended = new ManualResetEventSlim();
    private SynchronizationContext context;
    private Exception error;
    internal object Made;

    static UiThread() {
        Thread thread = new Thread(() => { foreach (Action job in Jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }

    internal UiThread(Func<object> make, Action<object> run) {
        Jobs.Add(delegate {
            try {
                Made = make(); context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                ready.Set(); run(Made);
            } catch (Exception e) { error = e; }
            finally { ready.Set(); ended.Set(); }
        });
        Assert.True(ready.Wait(30000), "the UI thread is busy");
    }

    internal void Send(Action action) { context.Send(delegate { action(); }, null); }

    // The 10 s are below the 15 s after which a session kills a helper that did not stop.
    internal void Ended() {
        Assert.True(ended.Wait(10000), "the UI thread did not end");
        if (error != null) throw error;
    }
}

// Standard input held open by the host until End.
internal sealed class HeldInput : TextReader {
    private readonly BlockingCollection<char> chars = new BlockingCollection<char>();
    internal HeldInput(string text) { foreach (char c in text) chars.Add(c); }
    internal void End() { chars.CompleteAdding(); }
    public override int Read() { char c; return chars.TryTake(out c, Timeout.Infinite) ? c : -1; }
}
