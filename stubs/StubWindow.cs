// Stand-in for the GPU renderer: a window, its swap chain and the editor's user interface, as
// plain objects a caller can look into.
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace GraphicsEngine.Stubs
{
    /// <summary>
    /// A window of a settable size; its swap chain is set when the device makes one for it.
    /// </summary>
    public class StubWindow : GraphicsWindow
    {
        private readonly object m_Sync = new object();
        private GraphicsSize m_Size;
        private volatile StubSwapChain m_SwapChain;

        /// <summary>
        /// The client area's size; any thread may change it.
        /// </summary>
        public GraphicsSize Size
        {
            get { lock (m_Sync) return m_Size; }
            set { lock (m_Sync) m_Size = value; }
        }

        public StubSwapChain SwapChain
        {
            get { return m_SwapChain; }
            internal set { m_SwapChain = value; }
        }
    }

    /// <summary>
    /// Presents into a back buffer of the window's current size, which another thread can copy.
    /// </summary>
    public class StubSwapChain : GraphicsSwapChain
    {
        private readonly StubWindow m_Window;
        private readonly object m_Sync = new object();
        private Bitmap m_BackBuffer;
        private int m_FramesPresented;

        public StubSwapChain(StubWindow w)
        {
            m_Window = w;
        }

        public override GraphicsSize Size { get { return m_Window.Size; } }

        /// <summary>
        /// Counts every Present, including those to a window of no area, which show nothing.
        /// </summary>
        public int FramesPresented { get { return Volatile.Read(ref m_FramesPresented); } }

        public override void Present(GraphicsSurface s)
        {
            GraphicsSize sz = m_Window.Size;
            lock (m_Sync)
            {
                if (m_BackBuffer != null && (m_BackBuffer.Width != sz.Width || m_BackBuffer.Height != sz.Height))
                {
                    m_BackBuffer.Dispose();
                    m_BackBuffer = null;
                }
                if (m_BackBuffer == null && sz.Width > 0 && sz.Height > 0)
                    m_BackBuffer = new Bitmap(sz.Width, sz.Height, PixelFormat.Format32bppArgb);
                if (m_BackBuffer != null)
                    StubDrawing.Copy(((StubSurface)s).Bitmap, m_BackBuffer);
            }
            Interlocked.Increment(ref m_FramesPresented);
        }

        /// <summary>
        /// A copy of the last presented picture, or null before the first one; safe from any thread.
        /// </summary>
        public Bitmap CopyFrame()
        {
            lock (m_Sync)
            {
                if (m_BackBuffer == null)
                    return null;
                Bitmap b = new Bitmap(m_BackBuffer.Width, m_BackBuffer.Height, PixelFormat.Format32bppArgb);
                StubDrawing.Copy(m_BackBuffer, b);
                return b;
            }
        }

        protected override void DisposeInternal()
        {
            lock (m_Sync)
            {
                m_BackBuffer?.Dispose();
                m_BackBuffer = null;
            }
            base.DisposeInternal();
        }
    }

    /// <summary>
    /// Counts the engine's calls and keeps nothing else.
    /// </summary>
    public class StubUserInterface : GraphicsUserInterface
    {
        private int m_Begin;
        private int m_End;
        private int m_Checkpoints;

        public int BeginObjectsUpdatingCount { get { return Volatile.Read(ref m_Begin); } }
        public int EndObjectsUpdatingCount { get { return Volatile.Read(ref m_End); } }
        public int CheckpointCount { get { return Volatile.Read(ref m_Checkpoints); } }

        public override void BeginObjectsUpdating()
        {
            Interlocked.Increment(ref m_Begin);
        }

        public override void EndObjectsUpdating()
        {
            Interlocked.Increment(ref m_End);
        }

        public override void Checkpoint()
        {
            Interlocked.Increment(ref m_Checkpoints);
        }
    }
}
