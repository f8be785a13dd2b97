// Stand-in for the GPU renderer: a context drawing on stub surfaces with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace GraphicsEngine.Stubs
{
    /// <summary>
    /// Draws on one surface at a time, between BeginRender and EndRender; used by one thread.
    /// </summary>
    public class StubContext : GraphicsContext
    {
        private Graphics m_Graphics;

        /// <summary>
        /// Replaces every pixel, alpha included, with c.
        /// </summary>
        public override void Clear(GraphicsSurface s, ColorF c)
        {
            using (Graphics g = Graphics.FromImage(((StubSurface)s).Bitmap))
                g.Clear(StubDrawing.ToColor(c));
        }

        public override void BeginRender(GraphicsSurface s)
        {
            EndRender();
            m_Graphics = Graphics.FromImage(((StubSurface)s).Bitmap);
            m_Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            m_Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            m_Graphics.CompositingMode = CompositingMode.SourceOver;
        }

        public override void EndRender()
        {
            m_Graphics?.Dispose();
            m_Graphics = null;
        }

        private Graphics Target
        {
            get
            {
                if (m_Graphics == null)
                    throw new InvalidOperationException("Drawing outside BeginRender and EndRender.");
                return m_Graphics;
            }
        }

        /// <summary>
        /// Fills the polygon (3 points or more) and strokes its outline, a line for 2 points.
        /// </summary>
        public override void DrawFillShape(GraphicsDrawShapeProperties p)
        {
            Graphics g = Target;
            StubShape shape = (StubShape)p.Shape.Resource;
            if (shape == null)
                return;
            PointF[] pts = Array.ConvertAll(shape.Points, v => new PointF(v.X, v.Y));
            if (p.FillBrush != null && pts.Length >= 3)
            {
                using (SolidBrush b = new SolidBrush(StubDrawing.ToColor(((StubBrush)p.FillBrush.Resource).Color)))
                    g.FillPolygon(b, pts);
            }
            if (p.StrokeBrush != null && p.StrokeWidth > 0 && pts.Length >= 2)
            {
                using (Pen pen = new Pen(StubDrawing.ToColor(((StubBrush)p.StrokeBrush.Resource).Color), p.StrokeWidth))
                {
                    if (pts.Length == 2)
                        g.DrawLine(pen, pts[0], pts[1]);
                    else
                        g.DrawPolygon(pen, pts);
                }
            }
        }

        public override void DrawText(GraphicsText t, float x, float y)
        {
            ((StubText)t).Draw(Target, x, y);
        }

        /// <summary>
        /// Copies the pixels exactly, alpha included; scales when the sizes differ.
        /// </summary>
        public override void CopySurface(GraphicsSurface src, GraphicsSurface dst)
        {
            StubDrawing.Copy(((StubSurface)src).Bitmap, ((StubSurface)dst).Bitmap);
        }

        public override void DrawSurface(GraphicsSurface src, GraphicsRectangleF dest)
        {
            StubDrawing.DrawScaled(Target, ((StubSurface)src).Bitmap, dest);
        }

        /// <summary>
        /// Both surfaces are drawn scaled onto clear bitmaps covering dest, whose alphas are then
        /// multiplied.
        /// </summary>
        public override void DrawSurface(GraphicsSurface src, GraphicsRectangleF dest, GraphicsSurface mask, GraphicsRectangleF maskDest)
        {
            Rectangle r = Rectangle.FromLTRB((int)Math.Floor(dest.Left), (int)Math.Floor(dest.Top), (int)Math.Ceiling(dest.Right), (int)Math.Ceiling(dest.Bottom));
            if (r.Width <= 0 || r.Height <= 0)
                return;
            using (Bitmap s = StubDrawing.Place(((StubSurface)src).Bitmap, dest, r))
            using (Bitmap m = StubDrawing.Place(((StubSurface)mask).Bitmap, maskDest, r))
            {
                StubDrawing.MultiplyAlpha(s, m);
                StubDrawing.DrawScaled(Target, s, new GraphicsRectangleF(r.X, r.Y, r.Width, r.Height));
            }
        }

        public override void DrawBitmap(GraphicsBitmapResource b, GraphicsRectangleF dest)
        {
            Bitmap bmp = ((StubBitmap)b).Bitmap;
            // A cached bitmap is shared between compositions, which may draw on other threads.
            lock (bmp)
                StubDrawing.DrawScaled(Target, bmp, dest);
        }
    }

    /// <summary>
    /// The conversions and pixel copies the stub classes share.
    /// </summary>
    internal static class StubDrawing
    {
        public static Color ToColor(ColorF c)
        {
            return Color.FromArgb(ToByte(c.A), ToByte(c.R), ToByte(c.G), ToByte(c.B));
        }

        private static int ToByte(float v)
        {
            if (!(v > 0))
                return 0;
            return v >= 1 ? 255 : (int)Math.Round(v * 255);
        }

        /// <summary>
        /// Draws the whole of src scaled into dest, blended over what is there (or replacing it,
        /// as g's compositing mode says).
        /// </summary>
        public static void DrawScaled(Graphics g, Bitmap src, GraphicsRectangleF dest)
        {
            if (dest.Width <= 0 || dest.Height <= 0)
                return;
            RectangleF d = new RectangleF(dest.X, dest.Y, dest.Width, dest.Height);
            if (d.Width == src.Width && d.Height == src.Height && d.X == Math.Floor(d.X) && d.Y == Math.Floor(d.Y))
            {
                g.DrawImage(src, d, new RectangleF(0, 0, src.Width, src.Height), GraphicsUnit.Pixel);
                return;
            }
            // Scaling samples past the picture's edges, where GDI+ (and libgdiplus, which ignores
            // ImageAttributes' wrap mode) sees transparent pixels and fades the edges; a copy with
            // the edge pixels repeated one pixel around avoids that.
            using (Bitmap padded = Pad(src))
                g.DrawImage(padded, d, new RectangleF(1, 1, src.Width, src.Height), GraphicsUnit.Pixel);
        }

        /// <summary>
        /// A clear bitmap covering r, with src drawn scaled into dest on it.
        /// </summary>
        public static Bitmap Place(Bitmap src, GraphicsRectangleF dest, Rectangle r)
        {
            Bitmap b = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
                DrawScaled(g, src, new GraphicsRectangleF(dest.X - r.X, dest.Y - r.Y, dest.Width, dest.Height));
            return b;
        }

        /// <summary>
        /// Scales the alpha of each pixel of b by that of the same pixel of mask, of b's size.
        /// </summary>
        public static void MultiplyAlpha(Bitmap b, Bitmap mask)
        {
            Rectangle r = new Rectangle(0, 0, b.Width, b.Height);
            BitmapData d = b.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                BitmapData m = mask.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int[] px = new int[r.Width];
                    int[] mx = new int[r.Width];
                    for (int y = 0; y < r.Height; y++)
                    {
                        Marshal.Copy(d.Scan0 + y * d.Stride, px, 0, r.Width);
                        Marshal.Copy(m.Scan0 + y * m.Stride, mx, 0, r.Width);
                        for (int x = 0; x < r.Width; x++)
                            px[x] = (px[x] & 0xFFFFFF) | ((px[x] >> 24 & 0xFF) * (mx[x] >> 24 & 0xFF) / 255) << 24;
                        Marshal.Copy(px, 0, d.Scan0 + y * d.Stride, r.Width);
                    }
                }
                finally
                {
                    mask.UnlockBits(m);
                }
            }
            finally
            {
                b.UnlockBits(d);
            }
        }

        private static Bitmap Pad(Bitmap src)
        {
            int w = src.Width, h = src.Height;
            Bitmap p = new Bitmap(w + 2, h + 2, PixelFormat.Format32bppArgb);
            BitmapData s = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData d = p.LockBits(new Rectangle(0, 0, w + 2, h + 2), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[w + 2];
                for (int y = 0; y < h + 2; y++)
                {
                    int sy = Math.Min(Math.Max(y - 1, 0), h - 1);
                    Marshal.Copy(s.Scan0 + sy * s.Stride, row, 1, w);
                    row[0] = row[1];
                    row[w + 1] = row[w];
                    Marshal.Copy(row, 0, d.Scan0 + y * d.Stride, w + 2);
                }
            }
            finally
            {
                p.UnlockBits(d);
                src.UnlockBits(s);
            }
            return p;
        }

        /// <summary>
        /// Makes dst the same picture as src, alpha included: byte for byte at the same size,
        /// scaled otherwise.
        /// </summary>
        public static void Copy(Bitmap src, Bitmap dst)
        {
            if (src == dst)
                return;
            if (src.Size != dst.Size)
            {
                using (Graphics g = Graphics.FromImage(dst))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    DrawScaled(g, src, new GraphicsRectangleF(0, 0, dst.Width, dst.Height));
                }
                return;
            }
            Rectangle r = new Rectangle(0, 0, src.Width, src.Height);
            BitmapData s = src.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                BitmapData d = dst.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[r.Width * 4];
                    for (int y = 0; y < r.Height; y++)
                    {
                        Marshal.Copy(s.Scan0 + y * s.Stride, row, 0, row.Length);
                        Marshal.Copy(row, 0, d.Scan0 + y * d.Stride, row.Length);
                    }
                }
                finally
                {
                    dst.UnlockBits(d);
                }
            }
            finally
            {
                src.UnlockBits(s);
            }
        }
    }
}
