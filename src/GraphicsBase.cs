/*
 * Base class for disposable graphics objects. Subclasses register owned IDisposable objects
 * through AddDisp, and Dispose releases them in reverse order through DisposeInternal, which
 * subclasses can override.
 */
using System;
using System.Collections.Generic;
namespace GraphicsEngine
{
    public abstract class GraphicsBase : IDisposable
    {
        private List<IDisposable> m_Disposable;
        protected GraphicsLock m_Lock;
        private bool disposedValue;
        public bool IsDisposed { get { return disposedValue; } }
        protected GraphicsBase()
        {
            m_Disposable = new List<IDisposable>();
            m_Lock = new GraphicsLock();
        }
        /// <summary>
        /// Null arguments are skipped. Duplicates are kept and disposed once per entry.
        /// </summary>
        protected void AddDisp(IDisposable d)
        {
            if (d != null)
            {
                m_Disposable.Add(d);
            }
        }
        protected virtual void DisposeInternal()
        {
            if (m_Disposable != null)
            {
                // Objects are disposed newest first: if A is registered before B, then B is
                // disposed before A.
                for (int i = m_Disposable.Count - 1; i >= 0; i--)
                {
                    m_Disposable[i]?.Dispose();
                }
                m_Disposable.Clear();
            }
        }
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer passes false: the objects this one holds may already be finalized.
            if (!disposedValue && disposing)
            {
                DisposeInternal();
            }
            // Set even when nothing was released, so any later Dispose call does nothing.
            disposedValue = true;
        }
        ~GraphicsBase()
        {
            Dispose(disposing: false);
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
