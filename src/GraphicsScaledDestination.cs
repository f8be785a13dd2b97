/*
 * Captures one rendered frame, scaled to a fixed size, as PNG bytes for a caller waiting on
 * another thread. FrameRendered draws the render target's surface onto a readable surface of that
 * size, wraps its locked pixels in a bitmap, encodes it as PNG and then signals the event. Once
 * data exists, later frames return at once. GetData blocks on that event.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace GraphicsEngine
{
    /// <summary>
    /// Keeps the next frame it receives, scaled to its own size; GetData waits for that frame and
    /// returns it as PNG.
    /// </summary>
    public class GraphicsScaledDestination : GraphicsDestination
    {
        /// <summary>
        /// At 10000 milliseconds, GetData waits up to ten seconds.
        /// </summary>
        public const int TIMEOUT_MS = 10000;

        private GraphicsSize m_Size;
        private GraphicsContext m_Context;
        private byte[] m_Data;
        /// <summary>
        /// Nothing resets it, so every later GetData returns the same first frame at once.
        /// </summary>
        private ManualResetEvent m_Ready = new ManualResetEvent(false);

        public GraphicsScaledDestination(GraphicsDevice dev, GraphicsSize sz) : base(dev)
        {
            m_Size = sz;
            m_Context = dev.GetContext();
            AddDisp(m_Ready);
        }

        public override void FrameRendered(GraphicsRenderTarget rt)
        {
            if (m_Data != null)
                return;
            GraphicsSurfaceProperties props = default(GraphicsSurfaceProperties);
            props.Size = m_Size;
            props.Type = GraphicsSurfaceType.Read;
            using (GraphicsSurface s = m_Device.CreateSurface(props))
            {
                m_Context.Clear(s, ColorF.Transparent);
                m_Context.BeginRender(s);
                m_Context.DrawSurface(rt.Surface, new GraphicsRectangleF(0, 0, m_Size.Width, m_Size.Height));
                m_Context.EndRender();

                IntPtr p = s.Lock();
                try
                {
                    // The bitmap reads the locked surface memory in place, using its stride, so
                    // saving must finish before Unlock runs.
                    using (Bitmap b = new Bitmap(m_Size.Width, m_Size.Height, s.Stride, PixelFormat.Format32bppArgb, p))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        b.Save(ms, ImageFormat.Png);
                        m_Data = ms.ToArray();
                    }
                }
                finally
                {
                    s.Unlock();
                }
            }
            // Set only after m_Data is assigned, so a woken GetData finds the bytes.
            m_Ready.Set();
        }

        /// <summary>
        /// Throws GraphicsException when no frame arrives within TIMEOUT_MS.
        /// </summary>
        public byte[] GetData()
        {
            if (!m_Ready.WaitOne(TIMEOUT_MS))
                throw new GraphicsException("No frame was rendered.");
            return m_Data;
        }
    }
}
