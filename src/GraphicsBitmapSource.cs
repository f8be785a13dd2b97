/*
 * A bitmap element that shows one frame of the image, or numbered image sequence, named by its
 * Source property. CreateResource returns the current frame or asks the bitmap cache for one; the
 * cache's callback installs the frames through SetSource. Position then picks a frame, either
 * spread across the sequence or stepped one at a time. Frames go back to the cache whenever they
 * are cleared or the element is disposed. A static registry of live instances lets ResetAll make
 * every element showing one source request it again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace GraphicsEngine
{
    [GraphicsXML("Bitmap", true)]
    public class GraphicsBitmapSource : GraphicsBitmap
    {
        public const string SOURCE_PROPERTY = "Source";
        /// <summary>
        /// Changing Source from outside drops the current frames and lets the next CreateResource
        /// request the new image.
        /// </summary>
        public string Source
        {
            get { return (string)GetProperty(SOURCE_PROPERTY).Value; }
            set { GetProperty(SOURCE_PROPERTY).Value = value; }
        }

        public const string POSITION_PROPERTY = "Position";
        /// <summary>
        /// Meant to range from 0 to 1; UpdatePosition resets out-of-range values before choosing a
        /// frame.
        /// </summary>
        public float Position
        {
            get { return Convert.ToSingle(GetProperty(POSITION_PROPERTY).Value); }
            set { GetProperty(POSITION_PROPERTY).Value = value; }
        }

        public const string POSITION_MODE_PROPERTY = "PositionMode";
        public GraphicsBitmapPositionMode PositionMode
        {
            get { return (GraphicsBitmapPositionMode)Convert.ToInt32(GetProperty(POSITION_MODE_PROPERTY).Value); }
            set { GetProperty(POSITION_MODE_PROPERTY).Value = value; }
        }

        /// <summary>
        /// True from the moment a request is issued until frames arrive, so repeated CreateResource
        /// calls do not queue duplicate requests.
        /// </summary>
        bool m_PendingRequest;

        public bool Pending
        {
            get { return m_PendingRequest; }
        }

        /// <summary>
        /// Shared with the cache and returned to it by ClearFrames; readers outside the lock copy
        /// it to a local first, since the callback replaces it from the worker thread.
        /// </summary>
        GraphicsBitmapResource[] m_Frames;
        int m_Frame;

        public GraphicsSize NativeSize 
        {
            get 
            {
                GraphicsBitmapResource[] frames = m_Frames;
                if (frames != null &&
                    frames.Length > 0)
                    return frames[0].Size; 
                else
                    return GraphicsSize.Empty;
            }
        }

        /// <summary>
        /// Set around internal writes to Source so OnPropertyChanged does not clear the frames
        /// being installed or reset the pending flag.
        /// </summary>
        bool m_Updating = false;
        object m_FramesSync = new object();

        public GraphicsBitmapSource(GraphicsCompositionBase c)
            : base(c)
        {
            m_PendingRequest = false;
            m_Frame = 0;
            // Registered for ResetAll until DisposeInternal removes it.
            AddInstance(this);

            this.AddProperty(SOURCE_PROPERTY, "");
            this.AddProperty(POSITION_PROPERTY, 0.0F);
            this.AddProperty(POSITION_MODE_PROPERTY, GraphicsBitmapPositionMode.Stretched);
            GetProperty(POSITION_PROPERTY).StaticOnly = true;
        }

        /// <summary>
        /// Maps Position to a frame index and invalidates when the index changes; it does nothing
        /// until frames exist.
        /// </summary>
        void UpdatePosition()
        {
            GraphicsBitmapResource[] f = m_Frames;
            if (f == null) return;

            GraphicsBitmapPositionMode pm = this.PositionMode;
            GraphicsProperty posprop = GetProperty(POSITION_PROPERTY);
            float pos = Convert.ToSingle(posprop.Value);

            // Clean up problem values
            if (pos < 0) pos = 0;   // Not sure if this should be an error
            if (pos > 1) pos = 0;   // Not sure if this should be an error

            // IMPORTANT: Getting property values clears the h.changed flag
            // We call this function soon after we are notified the property
            // changed to ultimately catch the h.changed flag based on what
            // our processing does.
            if (pos != Convert.ToSingle(posprop.Value))
                posprop.SetValue(pos, posprop.CurrentChangeSource, false);

            // Any position of 0 shows the first frame.
            int nFrame = 0;

            if (pos > 0)
            {
                if (pm == GraphicsBitmapPositionMode.Stretched)
                {
                    // Spreads the position across the sequence, e.g. 10 frames at 0.5 gives
                    // Math.Round(4.5), which rounds to even and yields frame 4.
                    nFrame = (int)Math.Round(((f.Length - 1) * pos));
                }
                else
                {
                    // Look at prior value to see if we should increment or decrement
                    float previousPos = Convert.ToSingle(posprop.PreviousValue);
                    // The other modes move one frame per change, the direction set by whether the
                    // position rose or fell compared with its previous value.
                    if (previousPos > pos)
                    {
                        nFrame = m_Frame - 1;
                    }
                    else if (previousPos < pos)
                    {
                        nFrame = m_Frame + 1;
                        // Only Repeating wraps from the last frame back to 0; stepping down never
                        // wraps and is clamped at 0.
                        if (pm == GraphicsBitmapPositionMode.Repeating)
                        {
                            // Wrap around!
                            if (nFrame >= f.Length)
                                nFrame = 0;
                        }
                    }
                }

                // Clean up if we're over or less than
                if (nFrame < 0) nFrame = 0;
                // Clamps the index to a valid frame, so a non-repeating mode stops at the last
                // one.
                if (nFrame >= f.Length) nFrame = f.Length - 1;
            }

            // Redraws only when the frame index changes.
            if (nFrame != m_Frame)
            {
                m_Frame = nFrame;
                Invalidate();
            }
        }

        /// <summary>
        /// A Source change from outside resets the request state; a Position change reselects the
        /// frame. Base handling runs in both cases.
        /// </summary>
        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            GraphicsProperty prop = e.Property;

            if (prop.Name == SOURCE_PROPERTY)
            {
                if (!m_Updating)
                {
                    ClearFrames();
                    m_PendingRequest = false;
                }
            }
            else if (prop.Name == POSITION_PROPERTY)
            {
                UpdatePosition();
            }

            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Copies only the three properties into a new element of the same composition; no frames
        /// are copied, so the clone makes its own cache request.
        /// </summary>
        public override object Clone()
        {
            return new GraphicsBitmapSource(this.m_Composition)
            {
                Source = this.Source,
                Position = this.Position,
                PositionMode = this.PositionMode
            };
        }

        /// <summary>
        /// Returns the current frame if frames exist; otherwise starts at most one cache request
        /// and returns null until the callback delivers.
        /// </summary>
        protected override GraphicsResource CreateResource()
        {
            lock (m_FramesSync)
            {
                GraphicsBitmapResource[] frames = m_Frames;
                if (frames != null)
                {
                    if (frames[m_Frame] != null)
                        return frames[m_Frame];
                }
            }

            // If we don't have a pending request, make one
            if (!m_PendingRequest)
            {
                // The flag is set even when Source is empty, so an empty source makes no request
                // until Source changes and OnPropertyChanged clears the flag.
                this.m_PendingRequest = true;
                string szSource = this.Source;
                if (!string.IsNullOrEmpty(szSource))
                {
                    // The callback arrives later on the cache's worker thread.
                    this.m_Composition.Device.BitmapCache.RequestResource(szSource, BitmapCallback);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Runs on the cache's worker thread; a result for a source this element no longer shows is
        /// ignored.
        /// </summary>
        private void BitmapCallback(string source, GraphicsBitmapResource[] bitmaps)
        {
            // Is this callback still relevant?
            if (source == this.Source)
            {
                SetSource(source, bitmaps);
                if (bitmaps != null)
                {
                    // A null result still goes through SetSource but leaves the flag set, so no
                    // new request is made until Source changes.
                    m_PendingRequest = false;
                }
            }
        }

        /// <summary>
        /// Polls every 50 ms until frames arrive and blocks the calling thread meanwhile; a timeout
        /// of zero or less returns false at once.
        /// </summary>
        public bool WaitForImage(int timeoutMilliseconds)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMilliseconds)
            {
                GraphicsBitmapResource[] frames = m_Frames;
                if (frames != null && frames.Length > 0)
                    return true;

                Thread.Sleep(50);
            }

            return false;
        }

        protected override void DisposeInternal()
        {
            ClearFrames();
            RemoveInstance(this);
            base.DisposeInternal();
        }

        /// <summary>
        /// Gives the frames back to the cache, which releases one reference, and resets to the
        /// first frame; without frames it does nothing.
        /// </summary>
        void ClearFrames()
        {
            lock (m_FramesSync)
            {
                if (m_Frames != null && m_Frames.Length > 0)
                {
                    if (m_Composition != null &&
                        m_Composition.Device != null &&
                        m_Composition.Device.BitmapCache != null)
                    {
                        m_Composition.Device.BitmapCache.ReturnResources(m_Frames);
                    }

                    m_Frame = 0;
                    m_Frames = null;
                }
            }
        }

        // Used by brush code to clear the source property
        // associated with a brush while reporting
        // it as a Set operation.
        public void ClearSource()
        {
            ClearFrames();
            m_Updating = true;
            this.Source = "";
            m_Updating = false;
        }

        /// <summary>
        /// Installs frames delivered by the cache. It returns any old frames, writes Source without
        /// the reset, picks the frame for the current Position, redraws, then raises the Source
        /// notifications.
        /// </summary>
        public void SetSource(string szSource, GraphicsBitmapResource[] bitmaps)
        {
            ClearFrames();

            m_Updating = true;
            this.Source = szSource;
            m_Updating = false;

            // May be null when the load failed, leaving the element empty.
            m_Frames = bitmaps;

            UpdatePosition();
            this.Invalidate();

            // Do this after invalidation, consumers of this
            // event often use the NativeSize property
            base.OnPropertyChanged(new GraphicsPropertyEventArgs(GetProperty(SOURCE_PROPERTY)));
            // Raised after the base Source notification, so handlers see the new frames and
            // NativeSize.
            OnSourceChanged();
        }

        /// <summary>
        /// 0 until frames arrive, and also after a failed load.
        /// </summary>
        public int FrameCount
        {
            get
            {
                GraphicsBitmapResource[] frames = m_Frames;
                return frames != null ? frames.Length : 0;
            }
        }

        public delegate void SourceChangedEventHandler(object sender, EventArgs e);
        private event SourceChangedEventHandler SourceChangedEvent;

        /// <summary>
        /// Adds and removes handlers without a lock: each pass builds a new delegate from the last
        /// value seen and retries if another thread changed the field in the meantime.
        /// </summary>
        public event SourceChangedEventHandler SourceChanged
        {
            add
            {
                SourceChangedEventHandler _SourceChanged = SourceChangedEvent;
                SourceChangedEventHandler _SourceChanged_Each;
                SourceChangedEventHandler _SourceChanged_Latest;

                do
                {
                    _SourceChanged_Each = _SourceChanged;
                    _SourceChanged_Latest = (SourceChangedEventHandler)Delegate.Combine(_SourceChanged_Each, value);
                    _SourceChanged = System.Threading.Interlocked.CompareExchange
                            (ref SourceChangedEvent, _SourceChanged_Latest, _SourceChanged_Each);

                } while ((object)_SourceChanged != (object)_SourceChanged_Each);
            }
            remove
            {
                SourceChangedEventHandler _SourceChanged = SourceChangedEvent;
                SourceChangedEventHandler _SourceChanged_Each;
                SourceChangedEventHandler _SourceChanged_Latest;
                do
                {
                    _SourceChanged_Each = _SourceChanged;
                    _SourceChanged_Latest = (SourceChangedEventHandler)Delegate.Remove(_SourceChanged_Each, value);
                    _SourceChanged = System.Threading.Interlocked.CompareExchange
                            (ref SourceChangedEvent, _SourceChanged_Latest, _SourceChanged_Each);
                } while ((object)_SourceChanged != (object)_SourceChanged_Each);
            }
        }

        protected void OnSourceChanged()
        {
            // Reads the field once into a local, so a handler removed concurrently cannot make the
            // call see null after the check.
            var _SourceChanged = SourceChangedEvent;

            if (_SourceChanged != null)
            {
                _SourceChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Every live instance, guarded by m_InstanceLock.
        /// </summary>
        static private List<GraphicsBitmapSource> m_Instances = new List<GraphicsBitmapSource>();
        static private GraphicsLock m_InstanceLock = new GraphicsLock();
        
        static private void AddInstance(GraphicsBitmapSource src)
        {
            lock (m_InstanceLock)
            {
                m_Instances.Add(src);
            }
        }

        static private void RemoveInstance(GraphicsBitmapSource src)
        {
            lock (m_InstanceLock)
            {
                if (m_Instances.Contains(src))
                    m_Instances.Remove(src);
            }
        }

        /// <summary>
        /// Clears every element showing src while holding the lock, then sets Source back outside
        /// it. Each change from empty back to src resets the element, so its next CreateResource
        /// requests the image again.
        /// </summary>
        static public void ResetAll(string src)
        {
            List<GraphicsBitmapSource> updating = new List<GraphicsBitmapSource>();

            lock (m_InstanceLock)
            {
                foreach (GraphicsBitmapSource bs in m_Instances)
                {
                    if (bs.Source == src)
                    {
                        bs.ClearSource();
                        updating.Add(bs);
                    }
                }
            }

            foreach (GraphicsBitmapSource bs in updating)
            {
                bs.Source = src;
            }
        }

        /// <summary>
        /// Reports the Source string, which is empty until a source is set.
        /// </summary>
        public override string ToString()
        {
            return Source;
        }
    }
}
