/*
 * Drives OpenCodeConnect by reflection through Harness. Main runs on a UiThread with a ticket
 * file, piped stdin or bad arguments, and Harness.Answer returns a dialog's text by its title.
 * Each case checks the shown message, and checks that a temp session folder appears only after
 * consent and is gone once the session ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ConnectTests : IDisposable {
    private static readonly Type Program = Harness.Connect.Type("OpenCodeConnect");
    private static readonly string TicketFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "opencode-connection.json");
    /// <summary>
    /// Session folders that already existed. Later ones are found by set difference.
    /// </summary>
    private readonly string[] before = Harness.Sessions();

    /// <summary>
    /// Removes the ticket file so a later no-argument start sees none.
    /// </summary>
    public void Dispose() { File.Delete(TicketFile); }

    private static UiThread Start(params string[] args) {
        return new UiThread(() => null, delegate { Program.Call("Main", null, (object)args); });
    }

    // A session as Main starts it once consent is given.
    internal static UiThread Session(System.Threading.Tasks.Task parentClosed = null) {
        // Builds SessionContext directly from a generated ticket, skipping Main's checks and
        // consent, and runs its loop until ExitThread.
        return new UiThread(() => Harness.Make(Program.GetNestedType("SessionContext", System.Reflection.BindingFlags.NonPublic), Harness.Ticket(), parentClosed),
            made => { using ((IDisposable)made) Application.Run((ApplicationContext)made); });
    }

    /// <summary>
    /// Waits for the helper to be published. By then the runtime is unpacked and connection.json is
    /// written.
    /// </summary>
    internal static string Work(UiThread session) {
        Harness.WaitFor(() => session.Made.Get("child") != null);
        return (string)session.Made.Get("work");
    }

    private string NewSession() {
        string work = null;
        // A new folder counts only once connection.json exists, which is after extraction.
        Harness.WaitFor(() => (work = Harness.Sessions().Except(before).FirstOrDefault()) != null && File.Exists(Path.Combine(work, "connection.json")));
        return work;
    }

    private static string Refused(params string[] args) {
        UiThread program = Start(args);
        string text = Harness.Answer("OpenCode connection");
        program.Ended();
        return text;
    }

    private static string RefusedTicket(string ticket) {
        // The trailing newline ends ReadTicket's line.
        Console.SetIn(new StringReader(ticket + "\n"));
        return Refused("--session-from-stdin");
    }

    [Fact]
    public void DownloadFolderStartRunsTheHelperAfterConsent() {
        File.WriteAllText(TicketFile, Harness.Ticket());
        UiThread program = Start();
        Assert.Contains("Connect this Windows PC to ai.example.test?", Harness.Answer("OpenCode Computer Access", "Cancel"));
        program.Ended();
        // Cancelling consent must leave no session folder behind.
        Assert.Empty(Harness.Sessions().Except(before));

        program = Start();
        Harness.Answer("OpenCode Computer Access");
        string work = NewSession();
        Assert.Equal(Harness.Ticket(), File.ReadAllText(Path.Combine(work, "connection.json")));
        Assert.True(File.Exists(Path.Combine(work, "runtime", "pythonw.exe")));
        // Writing the stop file ends the helper and then the program, so the folder must be gone
        // afterwards.
        File.WriteAllText(Path.Combine(work, "stop"), "");
        program.Ended();
        Assert.False(Directory.Exists(work));
    }

    [Fact]
    public void RefusalsNameTheirReason() {
        const string extract = "Extract the OpenCode download and open OpenCode Connect.exe from that folder.";
        Assert.Equal(extract, Refused());
        File.WriteAllText(TicketFile, Harness.Ticket());
        Assert.Equal(extract, Refused("--other"));
        // Each ticket breaks one rule: dropping 'session' leaves five keys, 'extra' makes seven,
        // then a bad origin form, protocol 2, uppercase proof hex, a 63-digit token, and a line
        // past 4096 characters.
        string[] invalid = {
            Harness.Ticket("session", null), Harness.Ticket("extra", "1"), Harness.Ticket("origin", "http://ai.example.test/"),
            Harness.Ticket("origin", "https://ai.example.test/path"), Harness.Ticket("origin", "https://user@ai.example.test/"),
            Harness.Ticket("origin", "https://ai.example.test/?q=1"), Harness.Ticket("origin", "https://ai.example.test/#f"),
            Harness.Ticket("protocol", "2"), Harness.Ticket("proof", "temp-" + new string('A', 32)),
            Harness.Ticket("token", new string('b', 63)), Harness.Ticket("session", new string('7', 4096))
        };
        foreach (string ticket in invalid) Assert.Equal("The OpenCode connection file is invalid.", RefusedTicket(ticket));
        // A well-formed ticket whose version is not this binary's hash.
        Assert.Equal("This helper is out of date. Open the latest download from OpenCode.", RefusedTicket(Harness.Ticket("version", new string('0', 64))));
        Assert.Empty(Harness.Sessions().Except(before));
    }

    [Fact]
    public void HostStartEndsQuietlyWhenStdinCloses() {
        HeldInput input = new HeldInput(Harness.Ticket() + "\n");
        Console.SetIn(input);
        UiThread program = Start("--session-from-stdin");
        Harness.Answer("OpenCode Computer Access");
        string work = NewSession();
        // After consent, ending the input completes the stdin watcher, the timer requests a stop,
        // and the folder is removed.
        input.End();
        program.Ended();
        Assert.False(Directory.Exists(work));

        input = new HeldInput(Harness.Ticket() + "\n");
        Console.SetIn(input);
        program = Start("--session-from-stdin");
        // Input ends before consent is answered, so Main returns right after OK without creating a
        // session.
        input.End();
        System.Threading.Thread.Sleep(500);
        Harness.Answer("OpenCode Computer Access");
        program.Ended();
        Assert.Empty(Harness.Sessions().Except(before));
    }

    [Fact]
    public void DisconnectFromTheTrayMenuStopsTheHelper() {
        UiThread session = Session();
        string work = Work(session);
        NotifyIcon tray = (NotifyIcon)session.Made.Get("tray");
        Assert.True(tray.Visible);
        Assert.Equal("OpenCode computer access", tray.Text);
        ToolStripItem disconnect = tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Disconnect OpenCode");
        bool stopWritten = false;
        // The click and the file check run together on the UI thread, so the stop file is seen as
        // soon as RequestStop returns.
        session.Send(delegate { disconnect.PerformClick(); stopWritten = File.Exists(Path.Combine(work, "stop")); });
        Assert.True(stopWritten);
        Assert.False(disconnect.Enabled);
        session.Ended();
        Assert.False(Directory.Exists(work));
    }

    [Fact]
    public void HelperFailureShowsItsError() {
        Assert.Equal("The server refused this PC.", FailedSession("The server refused this PC."));
        Assert.Equal("The Windows helper stopped before connecting.", FailedSession(null));
    }

    /// <summary>
    /// Kills the helper so it exits non-zero. With an error file its text is shown, otherwise the
    /// generic message appears.
    /// </summary>
    private static string FailedSession(string error) {
        UiThread session = Session();
        string work = Work(session);
        if (error != null) File.WriteAllText(Path.Combine(work, "error"), error);
        // The helper is the python3 that the runtime's pythonw.exe runs.
        Harness.WaitFor(() => Harness.Run("pkill", "-f \"python3 -B " + work + "\"") == 0);
        string text = Harness.Answer("OpenCode connection");
        session.Ended();
        Assert.False(Directory.Exists(work));
        return text;
    }
}
