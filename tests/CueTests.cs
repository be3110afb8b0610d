/*
 * Exercises ModelMouseCue by writing cue files into a temp folder and reading private fields of
 * the cue and its overlays through Harness. The cases cover pointer placement, fade timing, the
 * capture and activity glows, shutdown through a session, ReadCue's parsing rules and ScreenGlow's
 * edge pixels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class CueTests : IDisposable {
    private static readonly Type Cue = Harness.Connect.Type("OpenCodeConnect+ModelMouseCue");
    private readonly string work = Harness.Temp();
    private UiThread ui;

    public void Dispose() {
        // Disposal and ExitThread run on the cue's own UI thread, which owns its controls and
        // timers.
        if (ui != null) { ui.Send(delegate { ((IDisposable)ui.Made).Dispose(); Application.ExitThread(); }); ui.Ended(); }
        Directory.Delete(work, true);
    }

    private object Watch() {
        ui = new UiThread(() => Harness.Make(Cue, work), delegate { Application.Run(); });
        return ui.Made;
    }

    private void Write(string file, string cue) { File.WriteAllText(Path.Combine(work, file), cue); }

    private static bool Shown(object layer) { return layer != null && (bool)layer.Get("visible"); }

    private static object[] Strips(object cue) { object glow = cue.Get("glow"); return glow == null ? new object[0] : (object[])glow.Get("layers"); }

    /// <summary>
    /// The glow counts as shown only when all four strips are visible.
    /// </summary>
    private static bool GlowShown(object cue) { object[] strips = Strips(cue); return strips.Length == 4 && strips.All(Shown); }

    [Fact]
    public void MouseCuesShowThePointerAndGlow() {
        object cue = Watch();
        Write("mouse-cue", "1 click 400 300");
        Harness.WaitFor(() => Shown(cue.Get("layer")) && GlowShown(cue));
        object pointer = cue.Get("layer");
        // The click at (400,300) minus the hotspot (23,23).
        Assert.Equal(new Point(377, 277), pointer.Get("lastPosition"));
        Assert.Equal((byte)255, pointer.Get("lastOpacity"));
        Rectangle screen = Screen.FromPoint(new Point(400, 300)).Bounds;
        Assert.Equal(screen, cue.Get("glow").Get("Bounds"));
        Assert.Equal(screen.Location, Strips(cue)[0].Get("lastPosition"));
        Assert.All(Strips(cue), strip => Assert.Equal((byte)255, strip.Get("lastOpacity")));
        // At 1200 ms the click is inside its 950–1450 ms fade, so its opacity lies strictly
        // between 0 and 255.
        Thread.Sleep(1200);
        Assert.InRange((byte)pointer.Get("lastOpacity"), 1, 254);
        Harness.WaitFor(() => !Shown(pointer) && !Strips(cue).Any(Shown), 2000);

        Write("mouse-cue", "2 begin 100 100");
        Harness.WaitFor(() => Shown(pointer));
        // A 'begin' cue stays full past the click fade window, and 2 s is still under its 6 s
        // limit.
        Thread.Sleep(2000);
        Assert.True(Shown(pointer));
        Assert.Equal((byte)255, pointer.Get("lastOpacity"));
        Assert.Equal(new Point(77, 77), pointer.Get("lastPosition"));

        Write("mouse-cue", "3 cancel 0 0");
        Harness.WaitFor(() => !Shown(pointer) && !Strips(cue).Any(Shown), 2000);
        Write("mouse-cue", "4 capture 500 500");
        Harness.WaitFor(() => GlowShown(cue));
        // A capture cue shows only the glow.
        Assert.False(Shown(pointer));
    }

    [Fact]
    public void ActivityCuesHoldTheGlow() {
        object cue = Watch();
        Write("activity-cue", "1 active 400 300");
        Harness.WaitFor(() => GlowShown(cue));
        Thread.Sleep(2000);
        Assert.True(GlowShown(cue));
        Write("activity-cue", "2 off 0 0");
        Harness.WaitFor(() => !Strips(cue).Any(Shown), 2000);

        Write("activity-cue", "3 idle 400 300");
        Harness.WaitFor(() => GlowShown(cue));
        // 29 s is still inside the 30 s idle hold, so opacity stays 255, and the fade follows
        // within 2 s.
        Thread.Sleep(29000);
        Assert.True(GlowShown(cue));
        Assert.All(Strips(cue), strip => Assert.Equal((byte)255, strip.Get("lastOpacity")));
        Harness.WaitFor(() => !Strips(cue).Any(Shown), 2000);
    }

    [Fact]
    public void SessionWithCuesEndsQuietlyWhenStdinCloses() {
        TaskCompletionSource<bool> parentClosed = new TaskCompletionSource<bool>();
        UiThread session = ConnectTests.Session(parentClosed.Task);
        string sessionWork = ConnectTests.Work(session);
        object cue = session.Made.Get("mouseCue");
        File.WriteAllText(Path.Combine(sessionWork, "mouse-cue"), "1 click 400 300");
        Harness.WaitFor(() => Shown(cue.Get("layer")) && GlowShown(cue));
        // Completing this task is what a closed stdin looks like to SessionContext.
        parentClosed.SetResult(true);
        session.Ended();
        Assert.False(Directory.Exists(sessionWork));
    }

    [Fact]
    public void CueFileRules() {
        string path = Path.Combine(work, "mouse-cue");
        int serial = 5;
        Func<string, string> read = text => {
            File.WriteAllText(path, text);
            // The slots mirror ReadCue's parameters. changed true with DateTime.MinValue forces a
            // read, and the ref and out values come back in args.
            object[] args = { path, true, DateTime.MinValue, serial, null, null };
            if (!(bool)Cue.Call("ReadCue", null, args)) return null;
            serial = (int)args[3];
            return args[4] + " " + args[5];
        };
        Assert.Null(read("6 click 1"));
        Assert.Null(read("6 click 1 2 3"));
        Assert.Null(read("5 click 1 2"));
        // The padding pushes the file past 80 bytes.
        Assert.Null(read("6 click 1 " + new string('0', 80) + "2"));
        Assert.Equal("click {X=1,Y=2}", read("6 click 1 2"));
        Assert.Equal(6, serial);
        // The same sequence as the one just accepted, so it is rejected.
        Assert.Null(read("6 click 3 4"));
    }

    [Fact]
    public void GlowEdgeIsPremultipliedBlue() {
        Type glow = Harness.Connect.Type("AIServerComputerControl.ScreenGlow");
        Func<int, int> edge = distance => (int)glow.Call("EdgePixel", null, distance);
        // Exact pixel values fix the edge: constant up to distance 2, fading out to zero at 103.
        Assert.Equal(unchecked((int)0xE63484E6), edge(0));
        Assert.Equal(edge(0), edge(2));
        Assert.Equal(0x420F2642, edge(3));
        Assert.Equal(0x01000001, edge(102));
        Assert.Equal(0, edge(103));
    }
}
