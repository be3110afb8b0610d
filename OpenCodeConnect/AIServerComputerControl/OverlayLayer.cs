/*
 * Shows a fixed, pre-painted 32-bit image in a borderless, click-through, topmost window that can
 * be moved, faded or hidden. The constructor builds a memory device context holding a top-down DIB
 * section and lets the caller draw into it once. After that, Place pushes those pixels to the
 * screen with UpdateLayeredWindow, while Hide and Place share state so that repeated identical
 * calls cost nothing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AIServerComputerControl {
    internal sealed class OverlayLayer : NativeWindow, IDisposable {
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapHeader {
            public int Length, Width, Height;
            public short Planes, Bits;
            public int Compression, ImageSize, XResolution, YResolution, Colors, ImportantColors;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Blend {
            public byte Operation, Flags, Opacity, AlphaFormat;
        }

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr source);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapHeader info,
            int colors, out IntPtr bits, IntPtr section, int offset);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter,
            int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] private static extern bool GetPhysicalCursorPos(out Point point);
        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr dest,
            ref Point location, ref Size size, IntPtr source, ref Point offset,
            uint key, ref Blend blend, uint flags);

        private readonly Size dimensions;
        /// <summary>
        /// dc owns the DIB section selected into it, and previous is the object it replaced, kept
        /// so Dispose can select it back before deleting the bitmap.
        /// </summary>
        private readonly IntPtr dc, bitmap, previous;
        /// <summary>
        /// These record what the window last showed: Place compares against them to skip redundant
        /// updates, and Hide clears visible.
        /// </summary>
        private bool visible;
        private Point lastPosition;
        private byte lastOpacity;

        internal OverlayLayer(Size dimensions, Action<Bitmap> draw) {
            this.dimensions = dimensions;
            // Layered + transparent to hits + topmost + toolwindow (no taskbar) + no activation.
            CreateHandle(new CreateParams { Caption = "", Style = unchecked((int)0x80000000),
                ExStyle = 0x00080000 | 0x00000020 | 0x00000008 | 0x00000080 | 0x08000000 });
            try {
                dc = CreateCompatibleDC(IntPtr.Zero);
                // The negative height makes the DIB top-down, so row 0 is the top line and the
                // Bitmap below can share the memory with a positive stride of four bytes per
                // pixel.
                BitmapHeader info = new BitmapHeader { Length = Marshal.SizeOf(typeof(BitmapHeader)),
                    Width = dimensions.Width, Height = -dimensions.Height, Planes = 1, Bits = 32 };
                IntPtr bits;
                bitmap = CreateDIBSection(dc, ref info, 0, out bits, IntPtr.Zero, 0);
                if (dc == IntPtr.Zero || bitmap == IntPtr.Zero) throw new Win32Exception();
                previous = SelectObject(dc, bitmap);
                if (previous == IntPtr.Zero || previous == new IntPtr(-1)) throw new Win32Exception();
                // The Bitmap only wraps the DIB's pixels, so whatever draw paints stays in the
                // section after the wrapper is disposed and is what every later Place shows.
                using (Bitmap surface = new Bitmap(dimensions.Width, dimensions.Height,
                    dimensions.Width * 4, PixelFormat.Format32bppPArgb, bits)) draw(surface);
                SetWindowDisplayAffinity(Handle, 0x00000011);  // keep out of captures.
            } catch {
                // Dispose copes with a half-built object because it checks every handle before
                // freeing it.
                Dispose();
                throw;
            }
        }

        internal static Point PointerPosition(Point fallback) {
            Point p;
            return GetPhysicalCursorPos(out p) ? p : fallback;
        }

        internal void Place(Point point, byte opacity) {
            if (visible && point == lastPosition && opacity == lastOpacity) return;
            Point origin = point;
            Size size = dimensions;
            Point source = Point.Empty;
            Blend blend = new Blend { Opacity = opacity, AlphaFormat = 1 };
            // Copies the whole selected bitmap from (0,0) of dc to the window at point, applying
            // opacity as a constant blend over the image.
            if (!UpdateLayeredWindow(Handle, IntPtr.Zero, ref origin, ref size,
                dc, ref source, 0, ref blend, 2)) throw new Win32Exception();
            // Only the first Place after creation or after Hide makes this extra call; while
            // visible, UpdateLayeredWindow alone moves the window.
            if (!visible && !SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0053))
                throw new Win32Exception();
            visible = true; lastPosition = point; lastOpacity = opacity;
        }

        /// <summary>
        /// Clearing visible forces the next Place to update and reshow even if point and opacity
        /// are unchanged.
        /// </summary>
        internal void Hide() { if (visible) ShowWindow(Handle, 0); visible = false; }

        public void Dispose() {
            // The original object goes back into dc first, so the bitmap is no longer selected
            // when it is deleted.
            if (previous != IntPtr.Zero && previous != new IntPtr(-1)) SelectObject(dc, previous);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (dc != IntPtr.Zero) DeleteDC(dc);
            // Mono's X11 driver casts the window to a control's and throws; the window then ends with the process.
            try { DestroyHandle(); } catch (InvalidCastException) { }
        }
    }
}
