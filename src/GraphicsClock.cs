using System;

namespace GraphicsEngine
{
    /// <summary>
    /// The composition's clock. Each Tick while Running is one frame; the caller switches Running
    /// and asks for a Restart.
    /// </summary>
    public class GraphicsClock
    {
        public delegate void FrameTickEventHandler(object sender, EventArgs e);
        public delegate void RunningChangedEventHandler(object sender, EventArgs e);
        public delegate void ClockRestartEventHandler(object sender, EventArgs e);

        public event FrameTickEventHandler FrameTick;
        public event RunningChangedEventHandler RunningChanged;
        public event ClockRestartEventHandler ClockRestart;

        private GraphicsRational m_FPS;
        private bool m_Running;

        public GraphicsClock(GraphicsRational fps)
        {
            m_FPS = fps;
        }

        public GraphicsRational FPS
        {
            get { return m_FPS; }
        }

        public bool Running
        {
            get { return m_Running; }
            set
            {
                if (m_Running != value)
                {
                    m_Running = value;
                    RunningChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void Restart()
        {
            ClockRestart?.Invoke(this, EventArgs.Empty);
        }

        public void Tick()
        {
            if (m_Running)
                FrameTick?.Invoke(this, EventArgs.Empty);
        }
    }
}
