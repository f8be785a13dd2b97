using System;

namespace GraphicsEngine
{
    /// <summary>
    /// Presents each frame to a window through the device's swap chain, and says when the
    /// window's size has changed.
    /// </summary>
    public class GraphicsSwapChainDestination : GraphicsDestination
    {
        public delegate void SizeChangedEventHandler(object sender, EventArgs e);
        public event SizeChangedEventHandler SizeChanged;

        private GraphicsSwapChain m_SwapChain;
        private GraphicsSize m_Size;

        public GraphicsSwapChainDestination(GraphicsDevice dev, GraphicsWindow w) : base(dev)
        {
            m_SwapChain = dev.CreateSwapChain(w);
            m_Size = m_SwapChain.Size;
            AddDisp(m_SwapChain);
        }

        public override void FrameRendered(GraphicsRenderTarget rt)
        {
            GraphicsSize sz = m_SwapChain.Size;
            if (sz != m_Size)
            {
                m_Size = sz;
                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
            m_SwapChain.Present(rt.Surface);
        }
    }
}
