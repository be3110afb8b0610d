/*
 * Reads a one-line JSON connection ticket, either from a file beside the executable or from
 * standard input. It checks the ticket's shape, checks that its version field equals the SHA-256
 * of this executable, and asks the user to consent before a session starts. SessionContext then
 * runs a tray-icon message loop while a background task unpacks an embedded ZIP into a fresh temp
 * folder, writes the ticket there and runs the bundled pythonw.exe until it exits. That folder is
 * the channel to the helper: a 'stop' file asks it to end, an 'error' file carries its failure
 * text, and '*-cue' files feed ModelMouseCue's pointer and screen glow. A 400 ms UI timer watches
 * for stdin closing, helper completion and the kill deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using AIServerComputerControl;

internal static class OpenCodeConnect {
    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr value);

    [STAThread]
    private static void Main(string[] args) {
        // Sets this thread's DPI awareness context before any window is created. Systems without
        // that user32 export raise EntryPointNotFoundException, which is ignored so startup
        // continues with the default awareness.
        try { SetThreadDpiAwarenessContext(new IntPtr(-4)); }
        catch (EntryPointNotFoundException) { }
        Application.EnableVisualStyles();
        try {
            string ticketPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "opencode-connection.json");
            // There are two launch modes. Exactly one argument '--session-from-stdin' means a host
            // pipes the ticket in. Otherwise there must be no arguments and the ticket file must
            // exist next to the executable, so any other arguments or a missing file give the
            // extract message.
            bool piped = args.Length == 1 && args[0] == "--session-from-stdin";
            if (!piped && (args.Length != 0 || !File.Exists(ticketPath))) throw new InvalidOperationException("Extract the OpenCode download and open OpenCode Connect.exe from that folder.");
            string ticket; Task parentClosed = null;
            // In piped mode, a background Read blocks on stdin after the ticket line. It completes
            // when the host writes more or closes the pipe, and that completion is treated as the
            // signal to end the session.
            if (piped) { ticket = ReadTicket(Console.In); parentClosed = Task.Run(() => Console.In.Read()); }
            else using (StreamReader connection = File.OpenText(ticketPath)) ticket = ReadTicket(connection);
            // A null result is rejected by the checks below. Malformed JSON throws and reaches the
            // outer catch, which shows its message.
            Dictionary<string, object> ticketFields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ticket);
            Uri originUri;
            if (ticketFields == null || ticketFields.Count != 6 || !Uri.TryCreate(Field(ticketFields, "origin"), UriKind.Absolute, out originUri) || originUri.Scheme != Uri.UriSchemeHttps || originUri.UserInfo != "" || originUri.AbsolutePath != "/" || originUri.Query != "" || originUri.Fragment != "" || Field(ticketFields, "protocol") != "1" || !Regex.IsMatch(Field(ticketFields, "proof"), @"\Atemp-[a-f0-9]{32}\z") || !Regex.IsMatch(Field(ticketFields, "token"), @"\A[a-f0-9]{64}\z")) throw new InvalidOperationException("The OpenCode connection file is invalid.");
            // This binds the ticket to this exact binary: version must equal the lowercase hex
            // SHA-256 of the running executable, or the out-of-date message is shown.
            if (Field(ticketFields, "version") != Hash(Application.ExecutablePath)) throw new InvalidOperationException("This helper is out of date. Open the latest download from OpenCode.");
            // Only OK continues. Cancel or closing the box returns before any work folder exists.
            // Authority is the host plus any non-default port.
            if (MessageBox.Show("Connect this Windows PC to " + originUri.Authority + "?\r\n\r\nDesktop access starts off. Disconnect in OpenCode or from the Windows notification area.", "OpenCode Computer Access", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // The host can close stdin while Windows is still drawing consent.
            if (parentClosed != null && parentClosed.IsCompleted) return;
            // Application.Run blocks until SessionContext calls ExitThread, and the using then
            // disposes the tray, timers and overlays. The raw ticket string, not the parsed
            // fields, is passed on and later written as connection.json.
            using (SessionContext session = new SessionContext(ticket, parentClosed)) Application.Run(session);
        } catch (Exception error) { MessageBox.Show(error.Message, "OpenCode connection", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Returns the characters up to the first newline or end of input, without the newline. The
    /// length check runs before each append, so exactly 4096 characters are accepted but a 4097th
    /// throws. Reading one char at a time leaves the rest of stdin for the parentClosed watcher.
    /// </summary>
    private static string ReadTicket(TextReader reader) {
        StringBuilder builder = new StringBuilder();
        for (int value; (value = reader.Read()) != -1 && value != '\n'; builder.Append((char)value))
            if (builder.Length == 4096) throw new InvalidOperationException("The OpenCode connection file is invalid.");
        return builder.ToString();
    }

    /// <summary>
    /// A missing key gives an empty string, and so does a JSON null through Convert.ToString. A
    /// JSON number such as 1 compares equal to "1".
    /// </summary>
    private static string Field(Dictionary<string, object> fields, string key) { object value; return fields.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }

    /// <summary>
    /// Produces the lowercase hex SHA-256 of the file's bytes, the form compared against the
    /// ticket's version. BitConverter yields 'AB-CD-…', so the dashes are stripped and the letters
    /// lowered.
    /// </summary>
    private static string Hash(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Owns one session on the UI thread: the tray icon with its Disconnect item, the optional cue
    /// overlay and the background RunHelper task. RunHelper runs on a pool thread, so the UI timer
    /// polls its task instead of the task touching controls.
    /// </summary>
    private sealed class SessionContext : ApplicationContext {
        private readonly string ticket;
        /// <summary>
        /// A per-session folder under the temp path. It holds the unpacked runtime,
        /// connection.json, the stop and error files and the cue files, and RunHelper deletes it
        /// when the helper ends.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "OpenCode-session-" + Guid.NewGuid().ToString("N"));
        private readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "OpenCode computer access" };
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripItem stop;
        private readonly Timer timer = new Timer { Interval = 400 };
        private readonly ModelMouseCue mouseCue;
        private readonly Task<string> completion;
        /// <summary>
        /// Written on the UI thread and read by RunHelper on a pool thread. It is only ever set to
        /// true, never reset.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Deadline 15 seconds after the first stop request. After it, the timer kills a helper
        /// that is still running.
        /// </summary>
        private DateTime stopBy;
        /// <summary>
        /// The running helper, published by RunHelper so the UI timer can kill it. It is null
        /// before launch and after exit.
        /// </summary>
        private volatile Process child;

        internal SessionContext(string ticket, Task parentClosed) {
            this.ticket = ticket;
            // The handler only requests a stop. The session ends later, when RunHelper returns and
            // the timer sees its task complete.
            stop = menu.Items.Add("Disconnect OpenCode", null, delegate { RequestStop(); });
            // The folder must exist before ModelMouseCue watches it and before RunHelper extracts
            // into it.
            tray.ContextMenuStrip = menu; Directory.CreateDirectory(work);
            // An IOException while setting up the cue leaves mouseCue null. The session then runs
            // without cues, and every later use checks for null.
            try { mouseCue = new ModelMouseCue(work); }
            catch (IOException) { }
            tray.Visible = true;
            // The result string is an error message. It is empty when the helper exited with code
            // 0 or when a stop came before launch.
            completion = Task.Run(new Func<string>(RunHelper));
            // Runs every 400 ms on the UI thread. The order matters: a closed stdin first becomes
            // a stop request, then a finished task ends the loop, and only otherwise does an
            // overdue stop kill the helper.
            timer.Tick += delegate {
                if (parentClosed != null && parentClosed.IsCompleted) RequestStop();
                if (completion.IsCompleted) {
                    timer.Stop(); tray.Visible = false;
                    // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                    // AggregateException, so a failed extraction or folder deletion shows its real
                    // message.
                    string error; try { error = completion.GetAwaiter().GetResult(); }
                    catch (Exception ex) { error = ex.Message; }
                    // After a stop request, errors are not shown, because a helper that was told
                    // to stop or was killed can exit non-zero. A user's disconnect therefore ends
                    // silently.
                    if (!string.IsNullOrEmpty(error) && !stopping) MessageBox.Show(error, "OpenCode connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // ExitThread ends Application.Run in Main, which then disposes this context.
                    ExitThread(); return;
                }
                // Copies the volatile field once, so it cannot turn null between the check and
                // Kill.
                Process helper = child;
                // The helper gets the grace period to react to the stop file before it is killed.
                // A stop at time t leads to Kill on the first tick after t + 15 s, at most about
                // 400 ms later.
                if (stopping && DateTime.UtcNow > stopBy && helper != null) {
                    // HasExited and Kill throw InvalidOperationException if the process is gone by
                    // then. That race is ignored, and the next tick sees the task complete.
                    try { if (!helper.HasExited) helper.Kill(); }
                    catch (InvalidOperationException) { }
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Runs at most once, whether triggered from the tray item or the timer. It stops and hides
        /// the cue overlay, starts the 15-second kill deadline, disables the menu item and writes
        /// the empty 'stop' file that signals the helper. If the helper has not been launched yet,
        /// RunHelper checks stopping itself.
        /// </summary>
        private void RequestStop() {
            if (stopping) return;
            stopping = true; if (mouseCue != null) { mouseCue.StopWatching(); mouseCue.Hide(); } stopBy = DateTime.UtcNow.AddSeconds(15);
            stop.Enabled = false;
            // A failed write is ignored: the deadline still applies, so a running helper is killed
            // after 15 seconds anyway.
            try { File.WriteAllText(Path.Combine(work, "stop"), ""); } catch (IOException) { }
        }

        /// <summary>
        /// Disposes only the UI objects. The helper process and the work folder are handled by
        /// RunHelper.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                timer.Dispose(); if (mouseCue != null) mouseCue.Dispose(); tray.Dispose(); menu.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Unpacks the embedded 'OpenCode.Runtime' ZIP into the work folder, writes the ticket as
        /// connection.json, starts runtime/pythonw.exe with -B, the script path and the work
        /// folder, and waits for it to exit. It returns empty on exit code 0 or on a stop before
        /// launch. Otherwise it returns the helper's 'error' text or a generic message.
        /// </summary>
        private string RunHelper() {
            try {
                using (Stream package = typeof(OpenCodeConnect).Assembly.GetManifestResourceStream("OpenCode.Runtime"))
                using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read)) archive.ExtractToDirectory(work);
                // A stop requested during unpacking skips the launch, and the finally still
                // deletes the folder.
                if (stopping) return "";
                File.WriteAllText(Path.Combine(work, "connection.json"), ticket);
                // Both paths are wrapped in double quotes so spaces in the temp path survive. The
                // work folder is the script's only argument.
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(work, "runtime", "pythonw.exe")) {
                    Arguments = "-B \"" + Path.Combine(work, "runtime", "ai-opencode-temporary.py") + "\" \"" + work + "\"",
                    WorkingDirectory = work, UseShellExecute = false, CreateNoWindow = true
                };
                using (Process process = Process.Start(start)) {
                    // Rechecks stopping after publishing child. A stop that arrived during launch
                    // has its stop file written again now that the helper is running.
                    child = process; if (stopping) File.WriteAllText(Path.Combine(work, "stop"), "");
                    // Blocks this pool thread until the helper exits on its own, through the stop
                    // file or through the timer's Kill. Clearing child stops the timer from trying
                    // to kill it.
                    process.WaitForExit(); child = null;
                    if (process.ExitCode == 0) return "";
                    string error = Path.Combine(work, "error");
                    // The error file is read here, before the finally deletes the folder.
                    return File.Exists(error) ? File.ReadAllText(error) : "The Windows helper stopped before connecting.";
                }
            } finally {
                // Stops the cue watcher first, so no cue events fire for a folder that is being
                // removed.
                if (mouseCue != null) mouseCue.StopWatching();
                // Deletion is retried up to 10 times, 200 ms apart, while files can still be
                // locked after the helper exits. On the tenth failure the exception replaces the
                // return value, and the timer shows it unless a stop was requested.
                for (int attempt = 0; Directory.Exists(work); attempt++) {
                    try { Directory.Delete(work, true); break; }
                    catch (IOException) { if (attempt == 9) throw; System.Threading.Thread.Sleep(200); }
                    catch (UnauthorizedAccessException) { if (attempt == 9) throw; System.Threading.Thread.Sleep(200); }
                }
            }
        }
    }

    /// <summary>
    /// Turns cue files written into the work folder into on-screen feedback: a pointer image at a
    /// point plus a glow on the screen containing it. Two files are read, 'mouse-cue' for pointer
    /// events and 'activity-cue' for an ongoing state, each holding 'serial phase x y'. Watcher
    /// events read at once and a 100 ms poll re-reads by write time as a fallback, both on the UI
    /// thread through the dispatcher control. A separate draw timer animates the fades, and the
    /// overlay windows are created lazily and reused.
    /// </summary>
    private sealed class ModelMouseCue : IDisposable {
        /// <summary>
        /// An 'idle' activity keeps the glow at full strength for 30 s, then fades it over
        /// FadeDuration.
        /// </summary>
        private const int ActivityHold = 30000;
        private const int FadeDuration = 500;
        /// <summary>
        /// A hidden control whose handle is forced in the constructor. As the watcher's
        /// SynchronizingObject, it makes events arrive on the thread that created the cue.
        /// </summary>
        private readonly Control dispatcher = new Control();
        private readonly FileSystemWatcher watcher;
        /// <summary>
        /// Ticks every 16 ms while something fades or follows, and every 100 ms while the glow is
        /// held steady.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly Timer cueCheck = new Timer { Interval = 100 };
        private readonly Stopwatch age = new Stopwatch();
        private readonly Stopwatch captureAge = new Stopwatch();
        private readonly string file;
        private readonly string activityFile;
        private readonly Stopwatch activityIdle = new Stopwatch();
        private OverlayLayer layer;
        private ScreenGlow glow;
        private bool following;
        private bool active;
        /// <summary>
        /// Holds 0 or 1. StopWatching flips it once with Interlocked so the watcher is disposed
        /// once, and other methods read it with Volatile.Read.
        /// </summary>
        private int stopped;
        /// <summary>
        /// The last accepted sequence number. A cue whose number is not above it is ignored, so
        /// repeated change events for one write draw once.
        /// </summary>
        private int serial;
        private int activitySerial;
        private Point position;
        private Point capturePosition;
        private Point activityPosition;
        private DateTime lastRead;
        private DateTime activityLastRead;
        /// <summary>
        /// The pixel of the 62x62 pointer bitmap that marks the target. A cue at (400,300) places
        /// the bitmap's corner at (377,277).
        /// </summary>
        private static readonly Point Hotspot = new Point(23, 23);
        private static readonly Point[] PointerOutline = {
            Hotspot, new Point(23, 46), new Point(29, 40), new Point(34, 50),
            new Point(38, 48), new Point(33, 38), new Point(42, 38)
        };

        internal ModelMouseCue(string work) {
            // Reading Handle creates the control's window handle now, on this thread, so
            // synchronized watcher events have a target to marshal to.
            file = Path.Combine(work, "mouse-cue"); activityFile = Path.Combine(work, "activity-cue"); _ = dispatcher.Handle;
            // The filter matches both cue files, and every event re-reads both of them.
            watcher = new FileSystemWatcher(work, "*-cue") { SynchronizingObject = dispatcher };
            watcher.Created += delegate { ReadCues(true); };
            watcher.Changed += delegate { ReadCues(true); };
            watcher.Renamed += delegate { ReadCues(true); };
            timer.Tick += delegate { Draw(); };
            cueCheck.Tick += delegate { ReadCues(false); };
            // If the watcher cannot be enabled, the 100 ms polling timer alone still picks up
            // cues.
            try { watcher.EnableRaisingEvents = true; } catch (IOException) { } catch (ExternalException) { }
            cueCheck.Start();
        }

        /// <summary>
        /// Parses one cue file into a phase and a point, and returns false when nothing new is
        /// accepted. With changed false, a file whose write time equals lastRead is skipped. A file
        /// over 80 bytes, a line without exactly four space-separated fields, non-integers, or a
        /// sequence not above serial is rejected. With serial 5, '6 click 1 2' gives click at (1,2)
        /// and sets serial to 6, while '5 click 1 2' or '6 click 1' gives false.
        /// </summary>
        private static bool ReadCue(string path, bool changed,
            ref DateTime lastRead, ref int serial, out string phase, out Point point) {
            phase = null; point = Point.Empty;
            string[] fields;
            DateTime modified;
            try {
                // This call does not throw for a missing file. The open below then throws
                // FileNotFoundException, an IOException, and the result is false.
                modified = File.GetLastWriteTimeUtc(path);
                if (!changed && modified == lastRead) return false;
                // Sharing read, write and delete lets the helper rewrite or replace the file
                // during the read.
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) {
                    if (stream.Length > 80) return false;
                    fields = reader.ReadToEnd().Split(' ');
                }
            } catch (IOException) { return false; }
            // lastRead advances even if the content is rejected below, so a bad file is not
            // re-parsed on every poll. An IOException leaves it unchanged, so the next poll
            // retries.
            lastRead = modified;
            int sequence, x, y;
            if (fields.Length != 4 || !int.TryParse(fields[0], out sequence) || sequence <= serial ||
                !int.TryParse(fields[2], out x) || !int.TryParse(fields[3], out y)) return false;
            serial = sequence; phase = fields[1]; point = new Point(x, y); return true;
        }

        /// <summary>
        /// Applies both cue files. If either produced something, it starts the draw timer and draws
        /// at once. An unknown phase still advances serial and triggers a draw without changing any
        /// state.
        /// </summary>
        private void ReadCues(bool changed) {
            if (System.Threading.Volatile.Read(ref stopped) != 0) return;
            string phase; Point point;
            bool drew = ReadCue(file, changed, ref lastRead, ref serial, out phase, out point);
            if (drew) {
                switch (phase) {
                    case "cancel":
                        // 'cancel' stops the pointer and capture stopwatches, so Draw hides both.
                        age.Reset(); captureAge.Reset(); break;
                    case "capture": capturePosition = point; captureAge.Restart(); break;
                    case "begin": case "click": case "end":
                        // 'begin' makes a following pointer, held at full opacity for 6 s with its
                        // position refreshed through OverlayLayer.PointerPosition. 'click' and
                        // 'end' fix it at the point and fade it out.
                        following = phase == "begin"; position = point;
                        age.Restart(); break;
                }
            }
            if (ReadCue(activityFile, changed, ref activityLastRead, ref activitySerial,
                out phase, out point)) {
                // 'off' also clears any pointer and capture cue through Hide, and skips the draw.
                if (phase == "off") { Hide(); return; }
                // 'active' holds the glow with no time limit. 'idle' starts the 30 s hold followed
                // by the fade.
                if (phase == "active") { active = true; activityPosition = point; activityIdle.Reset(); }
                else if (phase == "idle") { active = false; activityPosition = point; activityIdle.Restart(); }
                drew = true;
            }
            if (!drew) return;
            timer.Start(); Draw();
        }

        /// <summary>
        /// Derives everything visible from the stopwatches on each tick. Pointer and capture cues
        /// stay full for 950 ms and fade out over the next 500 ms, and a following pointer stays
        /// full for 6 s. One glow shows the strongest of the three opacities on the screen of the
        /// pointer, else of the capture point, else of the activity point. When nothing is left, or
        /// watching has stopped, Hide stops the timer.
        /// </summary>
        private void Draw() {
            long elapsed = age.ElapsedMilliseconds;
            long captureElapsed = captureAge.ElapsedMilliseconds;
            long idle = activityIdle.ElapsedMilliseconds;
            bool pointer = age.IsRunning && elapsed < (following ? 6000 : 950 + FadeDuration);
            bool captureGlow = captureAge.IsRunning && captureElapsed < 950 + FadeDuration;
            bool activityGlow = active || (activityIdle.IsRunning && idle < ActivityHold + FadeDuration);
            if (System.Threading.Volatile.Read(ref stopped) != 0 || (!pointer && !captureGlow && !activityGlow)) { Hide(); return; }
            if (pointer && following) position = OverlayLayer.PointerPosition(position);
            byte pointerOpacity = pointer ? CueOpacity(elapsed, following) : (byte)0;
            byte captureOpacity = captureGlow ? CueOpacity(captureElapsed, false) : (byte)0;
            // Idle activity fades linearly. At idle 30250 ms the opacity is 255*(30500-30250)/500
            // = 127.
            byte activityOpacity = activityGlow
                ? (active || idle < ActivityHold ? (byte)255
                    : (byte)(255 * (ActivityHold + FadeDuration - idle) / FadeDuration))
                : (byte)0;
            Point glowPoint = pointer ? position : (captureGlow ? capturePosition : activityPosition);
            DrawGlow(glowPoint, Math.Max(Math.Max(pointerOpacity, captureOpacity), activityOpacity));
            // Ticks fast only while something animates or follows. A steady glow with no pointer
            // is rechecked every 100 ms.
            timer.Interval = pointer || captureGlow || (activityGlow && !active && idle >= ActivityHold) ? 16 : 100;
            // With no pointer only the glow remains. The pointer layer is hidden but kept for
            // reuse.
            if (!pointer) { if (layer != null) layer.Hide(); return; }
            try {
                if (layer == null) layer = CreatePointer();
                // The layer is created on the first pointer. An ExternalException from the overlay
                // hides it for this frame, and the next tick tries again.
                layer.Place(new Point(position.X - Hotspot.X, position.Y - Hotspot.Y), pointerOpacity);
            } catch (ExternalException) { if (layer != null) layer.Hide(); }
        }

        /// <summary>
        /// Full opacity until 950 ms, then linear to 0 at 1450 ms: 1200 ms gives 255*250/500 = 127.
        /// Held cues stay at 255. Unheld callers only pass elapsed below 1450, so the cast never
        /// sees a negative value.
        /// </summary>
        private static byte CueOpacity(long elapsed, bool held) {
            return (byte)(held || elapsed < 950 ? 255 : 255 * (950 + FadeDuration - elapsed) / FadeDuration);
        }

        /// <summary>
        /// Keeps one ScreenGlow sized to the screen under the point. It is rebuilt when the point
        /// lands on a screen with different bounds, then shown at the given opacity.
        /// </summary>
        private void DrawGlow(Point point, byte opacity) {
            try {
                Rectangle bounds = Screen.FromPoint(point).Bounds;
                if (glow == null || glow.Bounds != bounds) {
                    // glow is cleared before construction, so a failing constructor leaves it null
                    // rather than pointing at a disposed glow.
                    if (glow != null) glow.Dispose(); glow = null;
                    glow = new ScreenGlow(bounds);
                }
                glow.Show(opacity);
            } catch (ExternalException) { if (glow != null) glow.Hide(); }
        }

        /// <summary>
        /// Resets all cue state so the next Draw finds nothing to show. The overlays stay
        /// allocated.
        /// </summary>
        internal void Hide() {
            timer.Stop(); age.Reset(); captureAge.Reset();
            activityIdle.Reset(); active = false;
            if (layer != null) layer.Hide();
            if (glow != null) glow.Hide();
        }

        /// <summary>
        /// Only the first call disposes the watcher. The polling timer keeps ticking, but ReadCues
        /// returns early once stopped is set.
        /// </summary>
        internal void StopWatching() {
            if (System.Threading.Interlocked.Exchange(ref stopped, 1) == 0) watcher.Dispose();
        }

        public void Dispose() {
            StopWatching(); timer.Dispose(); cueCheck.Dispose();
            if (layer != null) layer.Dispose(); if (glow != null) glow.Dispose();
            dispatcher.Dispose();
        }

        /// <summary>
        /// Builds the 62x62 pointer layer: a soft blue radial wash and a ring centred on the
        /// hotspot, then a black arrow outlined in light blue with its tip at the hotspot.
        /// </summary>
        private static OverlayLayer CreatePointer() {
            return new OverlayLayer(new Size(62, 62), delegate(Bitmap surface) {
                using (Graphics g = Graphics.FromImage(surface))
                using (GraphicsPath path = new GraphicsPath())
                using (Pen glow = new Pen(Color.FromArgb(235, 44, 148, 255), 2.5f))
                using (Pen edge = new Pen(Color.FromArgb(255, 218, 241, 255), 1.5f)) {
                    g.Clear(Color.Transparent); g.SmoothingMode = SmoothingMode.AntiAlias;
                    path.AddEllipse(1, 1, 44, 44);
                    using (PathGradientBrush wash = new PathGradientBrush(path)) {
                        wash.CenterColor = Color.FromArgb(155, 55, 154, 255);
                        wash.SurroundColors = new[] { Color.Transparent };
                        g.FillPath(wash, path);
                    }
                    g.DrawEllipse(glow, Hotspot.X - 14, Hotspot.Y - 14, 28, 28);
                    g.FillPolygon(Brushes.Black, PointerOutline);
                    g.DrawPolygon(edge, PointerOutline);
                }
            });
        }
    }
}
