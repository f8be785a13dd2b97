/*
 * Binds one image-typed data item to a property's static bitmap source and loads the bitmap
 * whenever the item's value changes. The constructor registers the item with the owning data set
 * and subscribes to its change event through the m_Data setter. A change sends a request to the
 * device's bitmap cache and marks the data set as waiting. BitmapCallback stores the result as a
 * pending record and releases that wait. ProcessPending later applies the record to the bitmap
 * source, but only when the item appears in the batch it is given; otherwise the record is
 * dropped.
 */
using System;

namespace GraphicsEngine
{
    public class GraphicsDataBitmap
    {
        private GraphicsProperty m_Property;
        private string m_SourceName;

        private GraphicsDataItemImpl m_Item;
        /// <summary>
        /// Result of the latest bitmap load that matched the item's current value. ProcessPending
        /// takes it and clears it, so each record is applied at most once.
        /// </summary>
        private PendingItem m_ResourcesPending;

        public virtual GraphicsDataImpl m_Data
        {
            get
            {
                return _m_Data;
            }
            // The setter runs under a lock on this instance, so two concurrent assignments cannot
            // interleave their detach and attach steps.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                // A fresh delegate still removes the earlier subscription, because delegate
                // equality compares target and method, not the delegate instance.
                GraphicsDataImpl.ItemChangedEventHandler v = new GraphicsDataImpl.ItemChangedEventHandler(m_Data_ItemChanged);
                if (_m_Data != null)
                {
                    _m_Data.ItemChanged -= v;
                }
                _m_Data = value;
                if (_m_Data != null)
                {
                    _m_Data.ItemChanged += v;
                }
            }
        }
        private GraphicsDataImpl _m_Data;

        public GraphicsDataBitmap(GraphicsDataImpl d, GraphicsProperty prop, string name, IGraphicsObject obj)
        {
            this.m_Data = d;
            m_Property = prop;
            m_SourceName = name;

            // Registers the item with the source's current path as its initial value. The value is
            // null when the property has no static bitmap source.
            m_Data.Add(m_SourceName, GraphicsDataType.Image, null, obj, GetSourceValue());

            // Looks the item up by the owner-qualified name, the same form that
            // GraphicsDataItemImpl.Name returns.
            m_Item = (GraphicsDataItemImpl)m_Data.GetItem(m_Data.Name + "." + m_SourceName);
        }

        private string GetSourceValue()
        {
            GraphicsBitmapSource bs = GetSource();
            if (bs != null)
            {
                return bs.Source;
            }
            return null;
        }

        private GraphicsBitmapSource GetSource()
        {
            // Only a static value of type GraphicsBitmapSource counts; any other value, or null,
            // yields null.
            object staticValue = m_Property.StaticValue;
            if (staticValue != null && staticValue is GraphicsBitmapSource)
            {
                return (GraphicsBitmapSource)staticValue;
            }
            return null;
        }

        public void Update()
        {
            if (m_Item != null)
            {
                // SetInitialValue writes the value without raising ItemChanged, so resetting the
                // item here starts no new load.
                m_Item.SetInitialValue(GetSourceValue());
            }
        }

        public void ProcessPending(IGraphicsDataItem[] ii)
        {
            PendingItem pi = m_ResourcesPending;
            if (pi == null)
            {
                return;
            }
            // The record is cleared before the batch check, so a record whose item is not in this
            // batch is discarded rather than kept for a later call.
            m_ResourcesPending = null;

            // Check if the item was changed
            bool found = false;
            for (int i = 0; i <= ii.Length - 1; i++)
            {
                if (m_Item == ii[i])
                {
                    found = true;
                    break;
                }
            }
            if (found == false)
            {
                return;
            }

            GraphicsBitmapSource bs = GetSource();
            if (bs != null)
            {
                // No resources with a non-empty source means the load produced nothing, so the
                // item goes back to the property's own source value. An empty source with no
                // resources falls through to the else branch and clears the bitmap.
                if (pi.Resources == null && !String.IsNullOrEmpty(pi.Source))
                {
                    // The source file was invalid, reset it
                    Update();
                }
                else
                {
                    bs.SetSource(pi.Source, pi.Resources);
                }
            }
        }

        private void BitmapCallback(string source, GraphicsBitmapResource[] r)
        {
            // Drops results for a value that is no longer current, treating null and empty as
            // equal. For example, if the value moved from a.png to b.png before a.png loaded, the
            // a.png callback does nothing.
            if (m_Item != null && (m_Item.Value ?? "") == (source ?? ""))
            {
                PendingItem pi = new PendingItem();
                pi.Resources = r;
                pi.Source = source;

                m_ResourcesPending = pi;

                // Releases the wait set in m_Data_ItemChanged and marks the item pending, so the
                // next flush carries it to ProcessPending.
                m_Data.SetWaiting(false);
                m_Data.AddPendingItem(m_Item);
            }
        }

        private void m_Data_ItemChanged(object sender, GraphicsDataEventArgs e)
        {
            if (e.Item == m_Item)
            {
                string source = m_Item.Value;
                if (!String.IsNullOrEmpty(source))
                {
                    // While waiting is set, the composition's update transaction stays in its
                    // Begin state, retrying until this flag is cleared.
                    m_Data.SetWaiting(true);
                    m_Data.Object.OwnerComposition.Device.BitmapCache.RequestResource(source, new GraphicsBitmapCache.BitmapCallback(BitmapCallback));
                }
                else
                {
                    // Clear the bitmap
                    BitmapCallback(source, null);
                }
            }
        }

        /// <summary>
        /// One finished load: the source path, and the resources, which are null when clearing or
        /// when the load failed.
        /// </summary>
        private class PendingItem
        {
            public string Source;
            public GraphicsBitmapResource[] Resources;
        }
    }
}
