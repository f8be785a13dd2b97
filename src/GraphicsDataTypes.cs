/*
 * Holds named string values for a graphics object, tracks which of them changed and passes the
 * changes on in batches. Setting an item's Value reports to its owner, which raises ItemChanged
 * and, unless a handler marks the event handled, adds the item to a pending list. BeginUpdate and
 * EndUpdate nest through a counter. When the outermost EndUpdate runs, the pending list moves as
 * one array onto a queue and the owning object is scheduled on the root composition;
 * GetNextPendingItems hands out batches oldest first. Items can also carry interfaces, such as a
 * font or an object, looked up by type. A separate task wrapper runs a delegate and signals a
 * waiting thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GraphicsEngine
{
    public class GraphicsDataEventArgs : EventArgs
    {
        public IGraphicsDataItem Item;
        /// <summary>
        /// Set by a handler to stop OnItemChanged from adding the item to the pending list.
        /// </summary>
        public bool Handled;
    }

    public class GraphicsDataImpl : IGraphicsData
    {
        private string m_Name;

        protected GraphicsObject m_Object;

        /// <summary>
        /// Every item registered through Add; only Clear removes them.
        /// </summary>
        private List<IGraphicsDataItem> m_DataItems;
        /// <summary>
        /// Items changed since the last flush, with no duplicates.
        /// </summary>
        private List<IGraphicsDataItem> m_PendingItems;
        /// <summary>
        /// Batches ready for processing, oldest first. EndUpdate locks m_PendingItems before this
        /// queue when it moves a batch.
        /// </summary>
        private Queue<IGraphicsDataItem[]> m_PendingQueue;

        /// <summary>
        /// Nesting depth of BeginUpdate calls; EndUpdate never leaves it below zero.
        /// </summary>
        private int m_Updating;
        protected bool m_Waiting;

        public delegate void ItemChangedEventHandler(object sender, GraphicsDataEventArgs e);
        private ItemChangedEventHandler ItemChangedEvent;

        public event ItemChangedEventHandler ItemChanged
        {
            add
            {
                // Lock-free subscribe: builds the combined delegate from a snapshot and swaps it
                // in only if no other thread replaced the field meanwhile. Otherwise it retries
                // with the newer value.
                ItemChangedEventHandler handler = ItemChangedEvent;
                ItemChangedEventHandler newHandler;
                do
                {
                    newHandler = handler;
                    ItemChangedEventHandler newHandler2 =  (ItemChangedEventHandler)Delegate.Combine(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<ItemChangedEventHandler>(ref ItemChangedEvent, newHandler2, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
            remove
            {
                // The same compare-and-swap retry, used for unsubscribing.
                ItemChangedEventHandler handler = ItemChangedEvent;
                ItemChangedEventHandler newHandler;
                do
                {
                    newHandler = handler;
                    ItemChangedEventHandler newHandler2 =  (ItemChangedEventHandler)Delegate.Remove(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<ItemChangedEventHandler>(ref ItemChangedEvent, newHandler2, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
        }

        public bool Waiting
        {
            get { return m_Waiting; }
        }

        public GraphicsObject Object
        {
            get {
                return m_Object;
            }
        }

        public string Name
        {
            get
            {
                // The object's name wins when the set belongs to an object. The constructor name
                // applies only to a set created without one.
                if (m_Object != null)
                {
                    return m_Object.Name;
                }
                else
                {
                    return m_Name;
                }
            }
        }

        public bool HasChanges
        {
            get
            {
                lock (m_PendingItems)
                {
                    foreach (IGraphicsDataItem item in m_PendingItems)
                    {
                        // Items whose flags include Initial do not count as changes. For example,
                        // a pending item flagged Initial is ignored, while one with no flags makes
                        // this true.
                        if ((item.Flags & GraphicsDataFlags.Initial) != GraphicsDataFlags.Initial)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public GraphicsDataImpl(string szName)
        {
            m_DataItems = new List<IGraphicsDataItem>();
            m_PendingItems = new List<IGraphicsDataItem>();
            m_PendingQueue = new Queue<IGraphicsDataItem[]>();

            m_Name = szName;
        }

        public GraphicsDataImpl(GraphicsObject o)
        {
            m_DataItems = new List<IGraphicsDataItem>();
            m_PendingItems = new List<IGraphicsDataItem>();
            m_PendingQueue = new Queue<IGraphicsDataItem[]>();

            m_Object = o;
        }

        /// <summary>
        /// Copies the object's current DataFlags onto every item, which is what HasChanges later
        /// reads.
        /// </summary>
        public void SetFlags()
        {
            lock (m_DataItems)
            {
                foreach (GraphicsDataItemImpl item in m_DataItems)
                {
                    item.SetFlags(m_Object.DataFlags);
                }
            }
        }

        public void SetWaiting(bool w)
        {
            m_Waiting = w;
        }

        public virtual bool IsPending()
        {
            // True only outside an update and with at least one queued batch; the queue count is
            // read without taking its lock.
            if (m_Updating == 0 && m_PendingQueue.Count > 0)
            {
                return true;
            }
            return false;
        }

        internal virtual void OnItemChanged(IGraphicsDataItem itm)
        {
            GraphicsDataEventArgs e = new GraphicsDataEventArgs();
            e.Item = itm;
            // The handler is copied first, so an unsubscribe on another thread cannot null it
            // between the check and the call.
            ItemChangedEventHandler handler = ItemChangedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
            if (!e.Handled)
            {
                AddPendingItem(itm);
            }
        }

        public void AddPendingItem(IGraphicsDataItem itm)
        {
            lock (m_PendingItems)
            {
                // A repeated change keeps the item in its first position, so a batch lists each
                // changed item once.
                if (!m_PendingItems.Contains(itm))
                {
                    m_PendingItems.Add(itm);
                }
            }
        }

        public void Clear()
        {
            // This function destroys all of the data items
            lock (m_DataItems)
            {
                // Only registered items are removed; pending items and queued batches stay.
                m_DataItems.Clear();
            }
        }

        public IGraphicsDataItem[] GetItems()
        {
            lock (m_DataItems)
            {
                return m_DataItems.ToArray();
            }
        }

        public IGraphicsDataItem[] GetNextPendingItems()
        {
            lock (m_PendingQueue)
            {
                if (m_PendingQueue.Count > 0)
                {
                    // Returns the oldest batch, or null when none is queued.
                    return m_PendingQueue.Dequeue();
                }
            }
            return null;
        }

        public IGraphicsDataItem GetItem(string name)
        {
            lock (m_DataItems)
            {
                foreach (IGraphicsDataItem itm in m_DataItems)
                {
                    // Names compared here are the qualified form: owner name, a dot, then the item
                    // name.
                    if (itm.Name == name)
                    {
                        return itm;
                    }
                }
            }
            return null;
        }

        IGraphicsDataItem IGraphicsData.GetItem(string name)
        {
            return GetItem(name);
        }

        public void UpdateValue(string szName, string value)
        {
            // Qualifies the short name the same way items report theirs. For example, Text in a
            // set named Title becomes Title.Text; with an empty set name it stays Text.
            if (!String.IsNullOrEmpty(Name))
                szName = (Name + "." + szName);

            lock (m_DataItems)
            {
                for (int i = 0; i <= m_DataItems.Count - 1; i++)
                {
                    IGraphicsDataItem itm = m_DataItems[i];
                    if (itm.Name == szName)
                    {
                        // Only the first match is updated, and ItemChanged is not raised.
                        itm.SetInitialValue(value);
                        break;
                    }
                }
            }
        }

        public IGraphicsDataItem Add(string name, GraphicsDataType t, IGraphicsFont f, IGraphicsObject obj, string v)
        {
            // Add it to the list of items
            GraphicsDataItemImpl itm = new GraphicsDataItemImpl(this, name, t, v);
            if (f != null)
            {
                itm.AddInterface(f);
            }
            if (obj != null)
            {
                itm.AddInterface(obj);
            }
            // Reads m_Object, so this needs a set that was created with an object.
            itm.SetFlags(m_Object.DataFlags);

            this.Add(itm);
            return itm;
        }

        private void Add(IGraphicsDataItem itm)
        {
            // Add it to the list of items
            lock (m_DataItems)
            {
                m_DataItems.Add(itm);
            }
        }

        private void BeginUpdate()
        {
            m_Updating += 1;
        }

        void IGraphicsData.BeginUpdate()
        {
            BeginUpdate();
        }

        protected virtual void EndUpdate()
        {
            m_Updating -= 1;

            // Only the outermost close flushes, and the clamp to zero keeps a surplus EndUpdate
            // from driving the counter negative.
            if (m_Updating <= 0)
            {
                m_Updating = 0;
                lock (m_PendingItems)
                {
                    if (m_PendingItems.Count > 0)
                    {
                        // The list is copied and emptied under one lock, so items changed
                        // afterwards start the next batch.
                        IGraphicsDataItem[] pi = m_PendingItems.ToArray();
                        m_PendingItems.Clear();
                        lock (m_PendingQueue)
                        {
                            m_PendingQueue.Enqueue(pi);
                        }
                    }
                }

                // A task is raised whenever any batch is queued, even when this close added none.
                if (m_PendingQueue.Count > 0)
                {
                    RaiseTasks();
                }
            }
        }

        void IGraphicsData.EndUpdate()
        {
            EndUpdate();
        }

        public bool IsUpdating()
        {
            if (m_Updating > 0)
            {
                return true;
            }
            return false;
        }

        protected void RaiseTasks()
        {
            // Trigger a check on animations
            if (m_Object != null)
            {
                // Tasks go to the root composition, so objects in nested compositions are
                // scheduled on the root's list.
                GraphicsCompositionRenderBase cr = (GraphicsCompositionRenderBase)(m_Object.OwnerComposition.GetRootComposition());
                if (cr != null)
                {
                    cr.AddTask(m_Object);
                }
            }
        }

        private string[] GetNames()
        {
            List<string> names = new List<string>();
            lock (m_DataItems)
            {
                foreach (IGraphicsDataItem item in m_DataItems)
                {
                    names.Add(item.Name);
                }
            }
            return names.ToArray();
        }

        string[] IGraphicsData.GetNames()
        {
            return GetNames();
        }
    }

    public class GraphicsDataItemImpl : IGraphicsDataItem
    {
        private string m_Name;
        private GraphicsDataType m_Type;
        private string m_Value;
        private GraphicsDataFlags m_Flags;

        private GraphicsDataImpl m_Owner;

        private List<IGraphicsInterface> m_Interfaces;

        public GraphicsDataType Type
        {
            get { return m_Type; }
        }

        public string Name
        {
            get
            {
                // Computed on every read, so it follows the owner's current name.
                string ownerName = m_Owner.Name;
                if (!String.IsNullOrEmpty(ownerName))
                {
                    return (ownerName + "." + m_Name);
                }
                else
                {
                    return m_Name;
                }
            }
        }

        public string Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                // Null and empty count as equal, so switching between them raises no change. Any
                // other difference stores the value and notifies the owner.
                if ((value ?? "") != (m_Value ?? ""))
                {
                    m_Value = value;
                    OnItemChanged();
                }
            }
        }

        public GraphicsDataFlags Flags
        {
            get { return m_Flags; }
        }

        public GraphicsDataItemImpl(GraphicsDataImpl owner, string szName, GraphicsDataType t, string initialValue)
        {
            m_Interfaces = new List<IGraphicsInterface>();

            m_Owner = owner;
            m_Name = szName;
            m_Type = t;
            m_Value = initialValue;
        }

        public void SetInitialValue(string value)
        {
            // Writes the value without notifying, so the owner sees no change and nothing becomes
            // pending.
            m_Value = value;
        }

        void IGraphicsDataItem.SetInitialValue(string value)
        {
            SetInitialValue(value);
        }

        protected void OnItemChanged()
        {
            m_Owner.OnItemChanged(this);
        }

        public void SetFlags(GraphicsDataFlags f)
        {
            m_Flags = f;
        }

        public void AddInterface(IGraphicsInterface i)
        {
            m_Interfaces.Add(i);
        }

        public IGraphicsInterface GetInterface(Type t)
        {
            // Returns the first interface, in the order added, whose runtime type is t or derives
            // from or implements it. Returns null if none matches.
            foreach (IGraphicsInterface itm in m_Interfaces)
            {
                if (t.IsAssignableFrom(itm.GetType()))
                {
                    return itm;
                }
            }
            return null;
        }

        IGraphicsInterface IGraphicsDataItem.GetInterface(Type t)
        {
            return GetInterface(t);
        }
    }

    /// <summary>
    /// Runs one delegate as a task and lets another thread wait for it to finish.
    /// </summary>
    public class GraphicsDelegateTask : GraphicsBase, IGraphicsTask
    {
        private System.Threading.ThreadStart m_Task;
        private System.Threading.AutoResetEvent m_Complete;

        public GraphicsDelegateTask(System.Threading.ThreadStart t)
        {
            m_Task = t;
            m_Complete = new System.Threading.AutoResetEvent(false);
        }

        public void Process()
        {
            // The event is set even when the delegate throws, so a waiter is released; the
            // exception still reaches the caller of Process.
            try
            {
                m_Task();
            }
            finally
            {
                // Unblock the caller
                m_Complete.Set();
            }
        }

        void IGraphicsTask.Process()
        {
            Process();
        }

        public bool WaitForComplete(int msTimeout)
        {
            // Returns false when the timeout passes first. Because the event is auto-reset, one
            // signal releases one wait.
            return m_Complete.WaitOne(msTimeout);
        }

        protected override void DisposeInternal()
        {
            // A debug-only check that disposal runs on a multithreaded-apartment thread.
            System.Diagnostics.Debug.Assert(System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.MTA);
            if (m_Task != null)
            {
                m_Task = null;
            }
            if (m_Complete != null)
            {
                m_Complete.Close();
                m_Complete = null;
            }
            base.DisposeInternal();
        }
    }
}
