/*
 * Copies rendered frames into a pool of five readable surfaces and hands them to a consumer.
 * FrameRendered takes a free surface from the write queue, copies the target into it, queues it
 * for reading and signals the event; with no free surface the frame is dropped. GetSurface or Lock
 * blocks until a frame is queued, then holds it as the current surface until ReturnSurface or
 * Unlock puts it back into the write queue. The pool is created on the first frame at that frame's
 * size, and only one surface can be held at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GraphicsEngine
{
    public class GraphicsMemoryDestination : GraphicsDestination
    {
        /// <summary>
        /// Each surface cycles from the write queue to the read queue, then becomes current, and
        /// then goes back to the write queue.
        /// </summary>
        private GraphicsSurface[] m_LocalSurfaces;
        private Queue<GraphicsSurface> m_WriteQueue;
        private Queue<GraphicsSurface> m_ReadQueue;
        private GraphicsContext m_Context;
        private GraphicsSize m_Size;
        private AutoResetEvent m_ReadyEvent;
        private GraphicsSurface m_CurrentSurface;
        
        /// <summary>
        /// Read without taking the queue lock, so the count can be stale by the time the caller
        /// uses it.
        /// </summary>
        public int ReadyCount { get { return m_ReadQueue.Count; } }

        protected override void DisposeInternal()
        {
            if (m_LocalSurfaces != null)
            {
                for (int i = 0; i < m_LocalSurfaces.Length; i++)
                {
                    if (m_LocalSurfaces[i] != null)
                        m_LocalSurfaces[i].Dispose();
                }
                m_LocalSurfaces = null;
            }
            if (m_WriteQueue != null)
                m_WriteQueue.Clear();
            if (m_ReadQueue != null)
                m_ReadQueue.Clear();
            if (m_ReadyEvent != null)
            {
                m_ReadyEvent.Close();
                m_ReadyEvent = null;
            }
            m_CurrentSurface = null;
            m_Context = null;
            base.DisposeInternal();
        }

        /// <summary>
        /// Example: with four frames waiting in the read queue and one surface held by the
        /// consumer, the write queue is empty and this frame is skipped.
        /// </summary>
        public override void FrameRendered(GraphicsRenderTarget rt)
        {
            CreateSurface(rt);
            
            GraphicsSurface s = null;
            lock (m_WriteQueue)
            {
                if (m_WriteQueue.Count > 0)
                    s = m_WriteQueue.Dequeue();
            }

            if (s != null)
            {
                m_Context.CopySurface(rt.Surface, s);
                lock (m_ReadQueue)
                {
                    m_ReadQueue.Enqueue(s);
                }
                // The AutoResetEvent releases one waiting GetSurface call.
                m_ReadyEvent.Set();
            }
        }
        
        public GraphicsMemoryDestination(GraphicsDevice dev) : base(dev)
        {
            m_WriteQueue = new Queue<GraphicsSurface>();
            m_ReadQueue = new Queue<GraphicsSurface>();
            m_ReadyEvent = new AutoResetEvent(false);
            m_Context = dev.GetContext();
        }
        
        private void CreateSurface(GraphicsRenderTarget rt)
        {
            // m_Size is Empty only until the first frame, so the pool is built once and keeps that
            // frame's size even if later targets differ.
            if (m_Size == GraphicsSize.Empty)
            {
                m_Size = rt.Surface.Size;
                
                m_LocalSurfaces = new GraphicsSurface[5];
                for (int i = 0; i < m_LocalSurfaces.Length; i++)
                {
                    GraphicsSurfaceProperties props = default(GraphicsSurfaceProperties);
                    props.Size = m_Size;
                    props.Type = GraphicsSurfaceType.Read;
                    m_LocalSurfaces[i] = m_Device.CreateSurface(props);

                    lock (m_WriteQueue)
                    {
                        m_WriteQueue.Enqueue(m_LocalSurfaces[i]);
                    }
                }
            }
        }
        
        /// <summary>
        /// Blocks until a frame is available, like GetSurface. Each Lock must be paired with Unlock.
        /// </summary>
        public GraphicsData Lock()
        {
            // If GetSurface ends without a surface, a default GraphicsData with no data pointer is
            // returned and no Unlock is needed.
            GetSurface();
            if (m_CurrentSurface != null)
            {
                IntPtr data = m_CurrentSurface.Lock();
                return new GraphicsData
                {
                    Size = m_CurrentSurface.Size,
                    Stride = m_CurrentSurface.Stride,
                    Data = data
                };
            }
            else
                return default(GraphicsData);
        }
        
        public void Unlock()
        {
            // Unlock both releases the surface's data and returns it to the pool, so after it the
            // pointer from Lock must not be used.
            if (m_CurrentSurface != null)
            {
                m_CurrentSurface.Unlock();
                ReturnSurface();
            }
        }
        
        public GraphicsSurface GetSurface()
        {
            // Only one surface may be held per destination; it must be returned before the next is
            // taken.
            if (m_CurrentSurface != null)
                throw new GraphicsException("Already locked");

            // The event may still be set from frames already taken, so it is waited on again
            // until a frame is queued.
            while (m_ReadQueue.Count == 0)
                m_ReadyEvent.WaitOne();

            // The count is checked again under the lock because another consumer may have emptied
            // the queue after the wait, in which case null is returned.
            lock (m_ReadQueue)
            {
                if (m_ReadQueue.Count > 0)
                    m_CurrentSurface = m_ReadQueue.Dequeue();
            }
            return m_CurrentSurface;
        }
        
        /// <summary>
        /// Without returning surfaces the write queue drains, and every later frame is dropped by
        /// FrameRendered.
        /// </summary>
        public void ReturnSurface()
        {
            if (m_CurrentSurface != null)
            {
                lock (m_WriteQueue)
                {
                    m_WriteQueue.Enqueue(m_CurrentSurface);
                }
                m_CurrentSurface = null;
            }
        }
    }
}
