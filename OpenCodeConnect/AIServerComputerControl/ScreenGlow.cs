/*
 * Frames a screen rectangle with a glow that is solid at each edge and fades inward. The
 * constructor splits the border band into top and bottom strips plus side strips filling the
 * height between them, and gives each strip its own OverlayLayer painted once by PaintStrip. Show,
 * Hide and Dispose forward to every layer that exists.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AIServerComputerControl {
    internal sealed class ScreenGlow : IDisposable {
        private const int Line = 3;
        private const int Glow = 100;
        internal readonly Rectangle Bounds;
        private readonly Rectangle[] strips;
        private readonly OverlayLayer[] layers;

        internal ScreenGlow(Rectangle bounds) {
            Bounds = bounds;
            // Thickness is capped at half the rectangle so opposite strips never overlap: for
            // 1920x1080 both are 103, and the side strips are 103 wide and 874 tall.
            int height = Math.Min(Line + Glow, bounds.Height / 2);
            int width = Math.Min(Line + Glow, bounds.Width / 2);
            strips = new[] {
                new Rectangle(bounds.Left, bounds.Top, bounds.Width, height),
                new Rectangle(bounds.Left, bounds.Bottom - height, bounds.Width, height),
                new Rectangle(bounds.Left, bounds.Top + height, width, bounds.Height - 2 * height),
                new Rectangle(bounds.Right - width, bounds.Top + height, width, bounds.Height - 2 * height)
            };
            layers = new OverlayLayer[strips.Length];
            try {
                for (int i = 0; i < strips.Length; i++) {
                    Rectangle strip = strips[i];
                    // A zero-sized strip leaves its slot null, which every later loop skips.
                    if (strip.Width == 0 || strip.Height == 0) continue;
                    layers[i] = new OverlayLayer(strip.Size, delegate(Bitmap image) { PaintStrip(image, strip, bounds); });
                }
            } catch {
                Dispose();
                throw;
            }
        }

        internal static int EdgePixel(int distance) {
            // Alpha is 230 inside the line, otherwise it fades from 66 to 0 and rounds up:
            // distance 3 gives 66, 53 gives 33, and 103 or more gives 0. The colour channels are
            // scaled by alpha/255, which makes the pixel premultiplied as Format32bppPArgb
            // expects.
            int alpha = distance < Line ? 230 : (Math.Max(0, Line + Glow - distance) * 66 + Glow - 1) / Glow;
            return alpha << 24 | 58 * alpha / 255 << 16 | 147 * alpha / 255 << 8 | alpha;
        }

        private static void PaintStrip(Bitmap image, Rectangle strip, Rectangle screen) {
            BitmapData surface = image.LockBits(new Rectangle(Point.Empty, image.Size),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try {
                int[] row = new int[strip.Width];
                for (int y = 0; y < strip.Height; y++) {
                    int screenY = strip.Top + y;
                    // Distance is taken in screen coordinates to the nearest of all four edges, so
                    // strip corners also fade toward the side edges.
                    int vertical = Math.Min(screenY - screen.Top, screen.Bottom - 1 - screenY);
                    for (int x = 0; x < row.Length; x++) {
                        int screenX = strip.Left + x;
                        int horizontal = Math.Min(screenX - screen.Left, screen.Right - 1 - screenX);
                        row[x] = EdgePixel(Math.Min(vertical, horizontal));
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(surface.Scan0, y * surface.Stride), row.Length);
                }
            } finally { image.UnlockBits(surface); }
        }

        internal void Show(byte opacity) {
            for (int i = 0; i < layers.Length; i++)
                if (layers[i] != null) layers[i].Place(strips[i].Location, opacity);
        }

        internal void Hide() {
            foreach (OverlayLayer layer in layers) if (layer != null) layer.Hide();
        }

        public void Dispose() {
            foreach (OverlayLayer layer in layers) if (layer != null) layer.Dispose();
        }
    }
}
