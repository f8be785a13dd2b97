/*
 * Runs callbacks one at a time, in queued order, on a single background thread in the
 * multithreaded apartment. One shared instance is created in the static constructor and exposed as
 * Current. Invoke queues a callback, blocks until it has run, then rethrows any exception it
 * raised. BeginInvoke queues and returns at once, and its exceptions are only logged. The thread
 * sleeps on an auto-reset event and, once woken, empties the queue before sleeping again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GraphicsEngine
{
    public class GraphicsDispatcher : GraphicsBase
    {
        private class GraphicsDispatch
        {
            private System.Threading.WaitCallback m_Callback;
            private System.Threading.AutoResetEvent m_Complete;
            private Exception m_Exception;

            /// <summary>
            /// Only a synchronous dispatch gets a completion event; an asynchronous one has nothing
            /// to set or wait on.
            /// </summary>
            public GraphicsDispatch(System.Threading.WaitCallback c, bool Async)
            {
                m_Callback = c;
                if (!Async)
                {
                    m_Complete = new System.Threading.AutoResetEvent(false);
                }
            }

            public void Invoke()
            {
                try
                {
                    m_Callback(null);
                }
                catch (Exception e)
                {
                    // The exception is stored so that Wait can rethrow it on the calling thread.
                    GraphicsLogging.WriteError(m_Exception = e, "Dispatch.Invoke");
                }
                finally
                {
                    if (m_Complete != null)
                    {
                        // Unblock the caller
                        m_Complete.Set();
                    }
                }
            }

            public void Wait()
            {
                // Waits until the callback has finished, then releases the wait handle.
                m_Complete.WaitOne();
                m_Complete.Close();
                if (m_Exception != null)
                {
                    // Rethrown on the thread that called Invoke, after the wait handle is closed.
                    throw m_Exception;
                }
            }
        }

        private System.Threading.Thread m_Thread;
        private bool m_ThreadExit;
        private Queue<GraphicsDispatch> m_Queue;
        private System.Threading.AutoResetEvent m_QueueReady;

        private static GraphicsDispatcher m_Dispatcher;

        public static GraphicsDispatcher Current
        {
            get {
                return m_Dispatcher;
            }
        }

        static GraphicsDispatcher()
        {
            // Create the render dispatch queue
            m_Dispatcher = new GraphicsDispatcher();
        }

        public static bool IsThreadSTA()
        {
            if (System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA)
            {
                return true;
            }
            return false;
        }

        public GraphicsDispatcher()
        {
            m_Thread = null;
            m_ThreadExit = false;
            m_Queue = new Queue<GraphicsDispatch>();
            m_QueueReady = new System.Threading.AutoResetEvent(false);

            m_Thread = new System.Threading.Thread(ThreadLoop);
            // As a background thread it does not keep the process alive.
            m_Thread.IsBackground = true;
            m_Thread.SetApartmentState(System.Threading.ApartmentState.MTA);
            m_Thread.Start();
        }

        public void Invoke(System.Threading.WaitCallback w)
        {
            GraphicsDispatch d = new GraphicsDispatch(w, false);
            lock (m_Queue)
            {
                m_Queue.Enqueue(d);
            }
            // Signalling after the enqueue means the thread finds the item when it wakes.
            m_QueueReady.Set();
            d.Wait();
        }

        public void BeginInvoke(System.Threading.WaitCallback w)
        {
            GraphicsDispatch d = new GraphicsDispatch(w, true);
            lock (m_Queue)
            {
                m_Queue.Enqueue(d);
            }
            m_QueueReady.Set();
        }

        private void ThreadLoop()
        {
            GraphicsLogging.WriteInfo("Begin", "Dispatcher");

            while (!m_ThreadExit)
            {
                m_QueueReady.WaitOne();
                // An auto-reset event merges several Set calls into one wake-up, so this inner
                // loop empties the whole queue instead of taking one item per signal.
                while (!m_ThreadExit)
                {
                    GraphicsDispatch d = null;
                    lock (m_Queue)
                    {
                        if (m_Queue.Count > 0)
                        {
                            d = m_Queue.Dequeue();
                        }
                    }
                    if (d == null)
                    {
                        break;
                    }
                    else
                    {
                        d.Invoke();
                    }
                }
            }

            GraphicsLogging.WriteInfo("End", "Dispatcher");
        }

        protected override void DisposeInternal()
        {
            // The exit flag is set before the signal, so a thread blocked in WaitOne wakes, sees
            // the flag and leaves both loops before Join returns.
            m_ThreadExit = true;
            if (m_QueueReady != null)
            {
                m_QueueReady.Set();
            }
            if (m_Thread != null)
            {
                m_Thread.Join();
                m_Thread = null;
            }
            if (m_QueueReady != null)
            {
                m_QueueReady.Close();
                m_QueueReady = null;
            }
            base.DisposeInternal();
        }
    }
}
