using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace GraphicsEngine
{
    /// <summary>
    /// One background thread that, once a frame at the device's frame rate, renders, composes and
    /// presents every instance. An instance is removed only between passes.
    /// </summary>
    public class GraphicsRenderer : GraphicsBase
    {
        private List<GraphicsInstance> m_Instances = new List<GraphicsInstance>();
        private Thread m_Thread;
        private bool m_Exit;
        private double m_FrameSeconds;

        public GraphicsRenderer(GraphicsDevice dev)
        {
            m_FrameSeconds = (double)dev.FrameRate.Denominator / dev.FrameRate.Numerator;
            m_Thread = new Thread(ThreadLoop);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        public void AddInstance(GraphicsInstance i)
        {
            lock (m_Instances)
                m_Instances.Add(i);
        }

        public void RemoveInstance(GraphicsInstance i)
        {
            lock (m_Instances)
                m_Instances.Remove(i);
        }

        private void ThreadLoop()
        {
            Stopwatch sw = Stopwatch.StartNew();
            long frame = 0;
            while (!m_Exit)
            {
                lock (m_Instances)
                {
                    foreach (GraphicsInstance i in m_Instances)
                    {
                        i.Render();
                        i.Compose();
                        i.Present();
                    }
                }
                frame++;
                // The next frame is due at a fixed time from the start, so slow frames do not
                // make the clock drift.
                int wait = (int)(frame * m_FrameSeconds * 1000 - sw.ElapsedMilliseconds);
                if (wait > 0)
                    Thread.Sleep(wait);
            }
        }

        protected override void DisposeInternal()
        {
            m_Exit = true;
            m_Thread.Join();
            base.DisposeInternal();
        }
    }
}
