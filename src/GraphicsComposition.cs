/*
 * A top-level composition that holds layers and other objects, a set of storyboards keyed by event
 * type and data name, and the timelines that play them. BeginStoryboard builds a timeline from the
 * matching storyboards. Continuous timelines start at once and replace the looping one, while the
 * others join a locked queue. RenderObjects, run each frame, promotes the next queued timeline
 * once the current one has stopped or is holding. It raises TimelinesCompleted when the current
 * timeline reports a pending event. Object renames and removals are carried into animation
 * builders and masks, and the composition converts to and from XML documents.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Xml;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace GraphicsEngine
{
    [GraphicsXMLAttribute("Composition", true)]
    public class GraphicsComposition : GraphicsCompositionRenderBase
    {
        public event TimelinesCompletedEventHandler TimelinesCompleted;
        public delegate void TimelinesCompletedEventHandler(object sender, EventArgs e);

        public GraphicsEditorUndo Undo {
            get {
                return m_Undo;
            }
        }

        /// <summary>
        /// Scans every object on each read, so cost grows with the object count; only LayerObject
        /// instances are counted.
        /// </summary>
        public int LayerCount {
            get {
                var count = 0;
                foreach (var o in m_Objects) {
                    if (o is LayerObject) {
                        count += 1;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// With no current timeline, for example after Clear, this reports Stopped.
        /// </summary>
        public GraphicsTimelineState TimelineState {
            get {
                if (m_Timeline != null)
                    return m_Timeline.State;
                else
                    return GraphicsTimelineState.Stopped;
            }
        }

        public GraphicsEventType TimelineType {
            get {
                if (m_Timeline != null)
                    return m_Timeline.EventType;
                else
                    return GraphicsEventType.None;
            }
        }

        public int QueuedTimelines {
            get {
                return m_PendingTimelines.Count;
            }
        }

        public GraphicsTimeline Timeline {
            get { return m_Timeline; }
        }

        /// <summary>
        /// m_Timeline is the one-shot timeline now playing. Timelines in m_PendingTimelines wait
        /// behind it, and m_ContinuousTimeline loops separately and is never queued.
        /// </summary>
        private GraphicsTimeline m_Timeline;
        private GraphicsEditorUndo m_Undo;
        Queue<GraphicsTimeline> m_PendingTimelines;
        GraphicsTimeline m_ContinuousTimeline;
        /// <summary>
        /// Starts empty and is replaced by a new array on each addition rather than grown in place.
        /// </summary>
        GraphicsStoryboard[] m_Storyboards;
        GraphicsClock m_Clock;

        /// <summary>
        /// Chains to the size constructor first, so the clock, undo and queue exist before loading.
        /// An XML document replaces the content through LoadDocument; any other document yields an
        /// empty composition with one full-size layer.
        /// </summary>
        public GraphicsComposition(GraphicsDevice d, GraphicsDocument doc) : this(d, doc.Size)
        {
            if (doc is GraphicsDocumentXML) {
                LoadDocument((GraphicsDocumentXML)doc);
            } else {
                CreateNew();

                AddLayer();
            }
        }

        protected void OnTimelinesCompleted()
        {
            GraphicsLogging.WriteInfo(TimelineState.ToString(), "OnTimelinesCompleted");

            if (TimelinesCompleted != null)
                TimelinesCompleted(this, EventArgs.Empty);
        }

        /// <summary>
        /// Width and Height are set before the clock is created, and the clock runs at the device
        /// frame rate.
        /// </summary>
        public GraphicsComposition(GraphicsDevice d, GraphicsSize sz) : base(d)
        {
            m_Storyboards = new GraphicsStoryboard[0];
            GetProperty(WIDTH_PROPERTY).Value = sz.Width;
            GetProperty(HEIGHT_PROPERTY).Value = sz.Height;

            m_Clock = new GraphicsClock(d.FrameRate);
            m_Undo = new GraphicsEditorUndo(d.GetUserInterface());
            m_PendingTimelines = new Queue<GraphicsTimeline>();

            // Owner
            m_Data = new GraphicsDataComposition(this);
        }

        /// <summary>
        /// Objects scale by the height ratio only: going from 1080 to 720 high gives s = 0.6667
        /// whatever the width does. Size is read before base.Resize, so it still holds the old
        /// dimensions.
        /// </summary>
        public override void Resize(GraphicsSize sz)
        {
            var oldSize = Size;
            float s = (float)((double)sz.Height / oldSize.Height);

            base.Resize(sz);

            ResizeObjects(s);
        }

        /// <summary>
        /// Get-or-create: repeated calls with the same key return the same instance, and a missing
        /// pair is created and registered, so even a lookup made only to build a timeline adds an
        /// empty storyboard.
        /// </summary>
        public GraphicsStoryboard GetStoryboard(GraphicsEventType e, string dataName = "")
        {
            var st = GetStoryboardNoCreate(e, dataName);
            if (st != null)
                return st;

            // Create a new storyboard 
            st = new GraphicsStoryboard(this);
            st.Type = e;
            st.DataName = dataName;
            AddStoryboard(st);

            return st;
        }

        /// <summary>
        /// Both type and data name must match, and the names are compared ordinally. The default ""
        /// matches only a storyboard with an empty data name. The first match in array order wins.
        /// </summary>
        GraphicsStoryboard GetStoryboardNoCreate(GraphicsEventType e, string dataName = "")
        {
            foreach (var st in m_Storyboards) {
                if (st.Type == e && Operators.CompareString(st.DataName, dataName, false) == 0)
                    return st;
            }
            return null;
        }

        /// <summary>
        /// Empties each storyboard's animations but keeps the storyboards themselves, so their keys
        /// stay registered.
        /// </summary>
        public void ClearAllStoryboards()
        {
            foreach (var st in m_Storyboards) {
                st.Animations.Clear();
            }
        }

        public GraphicsStoryboard GetStoryboard(GraphicsEventItem i)
        {
            return GetStoryboard(i.EventType, i.DataName);
        }

        public GraphicsStoryboard[] GetAllStoryboards()
        {
            // Returns a copy, so a caller can't replace entries in the internal array.
            return m_Storyboards.ToArray();
        }

        /// <summary>
        /// Collects cloned builders for the object into fresh storyboards that are not registered
        /// with this composition. The result is a detached copy that can be handed to
        /// ReplaceAllAnimationBuildersForObject.
        /// </summary>
        public GraphicsPropertiesList GetAllAnimationBuildersForObject(GraphicsObject o)
        {
            GraphicsPropertiesList list = new GraphicsPropertiesList();
            Dictionary<string, GraphicsStoryboard> d = new Dictionary<string, GraphicsStoryboard>();

            foreach (var c in m_Storyboards) {
                GraphicsAnimationBuilder[] a = c.GetAnimationBuildersForObject(o.Name);
                if (a != null && a.Length > 0) {
                    GraphicsStoryboard st = null;
                    // The key is the string form of the event item, so storyboards sharing a type
                    // and data name merge into one entry.
                    string key = new GraphicsEventItem(c.Type, c.DataName).ToString();

                    if (!d.ContainsKey(key)) {
                        st = new GraphicsStoryboard(this);
                        st.DataName = c.DataName;
                        st.Type = c.Type;
                        d.Add(key, st);
                    } else {
                        st = d[key];
                    }
                    foreach (var b in a) {
                        st.Animations.Add((GraphicsProperties)b.Clone());
                    }
                }
            }
            foreach (var st in d.Values) {
                list.Add(st);
            }

            return list;
        }

        /// <summary>
        /// Drops the object's existing builders first, then adds a clone of each listed builder
        /// retargeted to o's name, creating storyboards as needed. Because clones are added, the
        /// same list can be applied to several objects.
        /// </summary>
        public void ReplaceAllAnimationBuildersForObject(GraphicsObject o, GraphicsPropertiesList l)
        {
            RemoveTransitions(o);

            for (var i = 0; i <= l.Count - 1; i++) {
                var l2 = (GraphicsStoryboard)l[i];
                var item = new GraphicsEventItem(l2.Type, l2.DataName);

                var st = GetStoryboard(item);

                // Add items for new layer
                for (var j = 0; j <= l2.Animations.Count - 1; j++) {
                    var a = (GraphicsAnimationBuilder)l2.Animations[j];
                    // Cloned before retargeting, so the caller's builders keep their own Object
                    // name.
                    a = (GraphicsAnimationBuilder)a.Clone();
                    a.Object = o.Name;

                    st.Animations.Add(a);
                }
            }
        }

        /// <summary>
        /// A data name prefixed by the old name and a dot is rewritten: with oldName "Title" and
        /// newName "Heading", "Title.Text" becomes "Heading.Text". The dot keeps "Titles.Text" from
        /// matching. Builder targets and mask objects are renamed only on an exact match.
        /// </summary>
        public void UpdateReferences(string oldName, string newName)
        {
            foreach (var s in m_Storyboards) {
                if (!string.IsNullOrEmpty(s.DataName)) {
                    var p = oldName + ".";

                    if (s.DataName.StartsWith(p)) {
                        s.DataName = newName + "." + s.DataName.Substring(p.Length);
                    }
                }
                for (var i = 0; i <= s.Animations.Count - 1; i++) {
                    var a = (GraphicsAnimationBuilder)s.Animations[i];
                    if (Operators.CompareString(a.Object, oldName, false) == 0) {
                        a.Object = newName;
                    }
                }
            }

            var os = GetAllObjects();
            if (os != null) {
                foreach (var o in os) {
                    var m = o.Mask;

                    if (m != null && Operators.CompareString(m.Object, oldName, false) == 0) {
                        m.Object = newName;
                    }
                }
            }
        }

        /// <summary>
        /// Masks that pointed at the removed name are set to an empty name rather than left
        /// referring to it.
        /// </summary>
        protected void RemoveReferences(string name)
        {
            GraphicsObject[] os = GetAllObjects();
            if (os != null) {
                foreach (var o in os) {
                    GraphicsMask m = o.Mask;

                    if (m != null && Operators.CompareString(m.Object, name, false) == 0) {
                        m.Object = "";
                    }
                }
            }
        }

        /// <summary>
        /// After the base removal, the object's animations and any mask links to it are dropped, so
        /// no storyboard or mask still names it.
        /// </summary>
        protected override void OnRemoved(GraphicsObject o)
        {
            base.OnRemoved(o);

            RemoveTransitions(o);
            RemoveReferences(o.Name);
        }

        /// <summary>
        /// Copies the current array into a list, appends, and stores a new array.
        /// </summary>
        private void AddStoryboard(GraphicsStoryboard t)
        {
            List<GraphicsStoryboard> l = new List<GraphicsStoryboard>();

            if ((m_Storyboards != null))
                l.AddRange(m_Storyboards);

            l.Add(t);
            m_Storyboards = l.ToArray();
        }

        /// <summary>
        /// Storyboards are written after the objects. A storyboard is skipped when its type is None
        /// or it has no animations. It is also skipped when its data name is set but not among the
        /// current data names; an empty data name always passes.
        /// </summary>
        public override void ExportObjects(XmlNode c)
        {
            base.ExportObjects(c);

            if (m_Storyboards == null)
                return;

            // Exclude data items that are not available for importing
            List<string> names = new List<string>();
            IGraphicsData d = GetData();
            if (d != null) {
                names.AddRange(d.GetNames());
            }

            foreach (var s in m_Storyboards) {
                if (s.Type == GraphicsEventType.None)
                    continue;

                if (!(string.IsNullOrEmpty(s.DataName) || names.Contains(s.DataName)))
                    continue;

                if (s.Animations.Count <= 0)
                    continue;

                var n = s.ToXML(c.OwnerDocument, GraphicsXMLFlags.None);
                c.AppendChild(n);
            }
        }

        /// <summary>
        /// Iterates the returned builder array rather than Animations itself, so removing from
        /// Animations inside the loop doesn't disturb the enumeration.
        /// </summary>
        internal void RemoveTransitions(GraphicsObject o)
        {
            foreach (var s in m_Storyboards) {
                var builders = s.GetAnimationBuildersForObject(o.Name);
                foreach (var b in builders) {
                    s.Animations.Remove(b);
                }
            }
        }

        /// <summary>
        /// Storyboards and the continuous and current timelines are disposed here. Pending
        /// timelines are finished and disposed through ClearPendingTimelines.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            ClearPendingTimelines();

            if (m_Storyboards != null) {
                foreach (var s in m_Storyboards) {
                    s.Dispose();
                }
            }
            m_Storyboards = new GraphicsStoryboard[0];

            if (m_ContinuousTimeline != null) {
                m_ContinuousTimeline.Dispose();
                m_ContinuousTimeline = null;
            }

            if (m_Timeline != null) {
                // Note: don't need to call Finish/Complete as it belongs to the GraphicsSession
                // timeline system
                m_Timeline.Dispose();
                m_Timeline = null;
            }
        }

        /// <summary>
        /// Adds this storyboard's animations to t. Several calls can feed one timeline, as the
        /// array overload of BeginStoryboard does.
        /// </summary>
        public void BuildTimeline(GraphicsEventType e, GraphicsTimeline t, string dataName = "")
        {
            var st = GetStoryboard(e, dataName);
            // Note: even if st = nil, the timeline will call Complete when it finishes
            if (st != null)
                st.Build(t);
        }

        /// <summary>
        /// The fixed entries are None, TransitionIn and TransitionOut, then Generic+0 to Generic+9,
        /// Continuous, and the general DataChangeIn and DataChangeOut. After those comes an In/Out
        /// pair for each data name except ID and always-compose fields.
        /// </summary>
        public GraphicsEventItem[] GetEventItems()
        {
            List<GraphicsEventItem> l = new List<GraphicsEventItem>();

            l.Add(new GraphicsEventItem(GraphicsEventType.None, ""));
            l.Add(new GraphicsEventItem(GraphicsEventType.TransitionIn, ""));
            l.Add(new GraphicsEventItem(GraphicsEventType.TransitionOut, ""));

            for (var i = 0; i <= 9; i++) {
                l.Add(new GraphicsEventItem(GraphicsEventType.Generic + i, ""));
            }

            l.Add(new GraphicsEventItem(GraphicsEventType.Continuous, ""));

            l.Add(new GraphicsEventItem(GraphicsEventType.DataChangeIn, ""));
            l.Add(new GraphicsEventItem(GraphicsEventType.DataChangeOut, ""));

            // Add data change items
            if (m_Data != null) {
                string[] names = m_Data.GetNames();

                foreach (string n in names) {
                    var item = m_Data.GetItem(n);
                    if (((item.Flags & GraphicsDataFlags.IDField) == GraphicsDataFlags.IDField) || ((item.Flags & GraphicsDataFlags.AlwaysCompose) == GraphicsDataFlags.AlwaysCompose)) {
                        // Skip fields like "address"
                        continue;
                    }

                    l.Add(new GraphicsEventItem(GraphicsEventType.DataChangeIn, n));
                    l.Add(new GraphicsEventItem(GraphicsEventType.DataChangeOut, n));
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// Checks only the empty-data-name storyboards of these five types; Generic events and
        /// data-specific storyboards are not consulted.
        /// </summary>
        public bool HasAnimations()
        {
            if (HasAnimations(GraphicsEventType.Continuous))
                return true;

            if (HasAnimations(GraphicsEventType.TransitionIn))
                return true;

            if (HasAnimations(GraphicsEventType.TransitionOut))
                return true;

            if (HasAnimations(GraphicsEventType.DataChangeIn))
                return true;

            if (HasAnimations(GraphicsEventType.DataChangeOut))
                return true;

            return false;
        }

        public bool HasAnimations(GraphicsEventType et)
        {
            // Uses the no-create lookup, so asking never adds storyboards.
            var st = GetStoryboardNoCreate(et);
            if (st != null && st.HasAnimations()) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the general storyboard first, then the storyboard for each listed data name.
        /// </summary>
        public bool HasAnimations(GraphicsEventType et, string[] dataNames)
        {
            if (HasAnimations(et))
                return true;

            foreach (var d in dataNames) {
                var st = GetStoryboardNoCreate(et, d);
                if (st != null && st.HasAnimations()) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The new layer covers the whole composition, starting at the origin with zero depth.
        /// </summary>
        public LayerObject AddLayer()
        {
            var l = new LayerObject(this);

            l.Dimensions = new GraphicsVector(m_Size.Width, m_Size.Height, 0f);
            l.Location = GraphicsVector.Zero;

            Add(l, false);

            return l;
        }

        public void RemoveLayer(LayerObject l)
        {
            Remove(l, false, false);
        }

        /// <summary>
        /// The Count check runs without the lock as a quick test and is repeated under the lock
        /// before dequeuing, since another thread may empty the queue in between. A queued timeline
        /// replaces the current one only once that one has stopped or is holding. The old one is
        /// finished through EndStoryboard(false), which keeps the rest of the queue, and then
        /// disposed. If the dequeue found nothing, completion is reported instead. Base rendering
        /// runs on every call.
        /// </summary>
        public override void RenderObjects()
        {
            // Is there a new timeline?
            if (m_PendingTimelines.Count > 0) {
                if ((m_Timeline == null || m_Timeline.StoppedOrHolding)) {
                    GraphicsTimeline t = null;

                    lock (m_PendingTimelines) {
                        // Take an item from the queue
                        if (m_PendingTimelines.Count > 0)
                            t = m_PendingTimelines.Dequeue();
                    }

                    if (t != null) {
                        EndStoryboard(false);

                        if (m_Timeline != null) {
                            GraphicsLogging.WriteInfo("EndStoryboard: " + m_Timeline.State.ToString(), "Render");
                            m_Timeline.Dispose();
                        }

                        m_Timeline = t;
                        m_Timeline.Begin();

                        // For the first frame set the timeline back in time, so the animation remains in its start position
                        m_Timeline.Tick();
                    } else {
                        OnTimelinesCompleted();
                    }
                }
            } else if (m_Timeline != null && m_Timeline.CheckEventPending()) {
                OnTimelinesCompleted();
            }

            base.RenderObjects();
        }

        /// <summary>
        /// True when a timeline of this type is running now or waits in the queue; a current one
        /// that is stopped or holding doesn't count.
        /// </summary>
        public bool IsTimelinePending(GraphicsEventType e)
        {
            if (TimelineType == e && TimelineState == GraphicsTimelineState.Running)
                // Current timeline
                return true;

            lock (m_PendingTimelines) {
                // See if it is pending
                foreach (var t in m_PendingTimelines) {
                    if (t.EventType == e)
                        return true;
                }
            }

            return false;
        }

        public GraphicsTimeline BeginStoryboard(GraphicsEventItem e)
        {
            return BeginStoryboard(e.EventType, e.DataName);
        }

        public GraphicsTimeline BeginStoryboard(GraphicsEventType e, string dataName = "")
        {
            GraphicsTimeline t = new GraphicsTimeline(m_Clock, e);

            // note: calling build on t has the the additional effect of Complete being called
            // at the end of the rendering cycle
            BuildTimeline(e, t, dataName);

            // Continuous types skip the queue: they start at once and replace the previous looping
            // timeline. Every other type waits until RenderObjects dequeues it.
            if (GraphicsStoryboard.GetAnimationBuilderType(e) == GraphicsAnimationBuilderType.Continuous) {
                UpdateContinuousTimeline(t);
            } else {
                QueueTimeline(t);
            }

            return t;
        }

        /// <summary>
        /// Combines the general storyboard with one per named data field into a single timeline,
        /// skipping empty names so the general one isn't built twice. The result is always queued,
        /// whatever the type.
        /// </summary>
        public GraphicsTimeline BeginStoryboard(GraphicsEventType e, string[] dataFields)
        {
            GraphicsTimeline t = new GraphicsTimeline(m_Clock, e);

            // note: calling build on t has the the additional effect of Complete being called
            // at the end of the rendering cycle
            BuildTimeline(e, t);
            foreach (var s in dataFields) {
                if (!string.IsNullOrEmpty(s)) {
                    BuildTimeline(e, t, s);
                }
            }

            QueueTimeline(t);

            return t;
        }

        /// <summary>
        /// Storyboards loaded as child objects are also registered in m_Storyboards, which is how
        /// LoadDocument restores them.
        /// </summary>
        protected override void AddObject(GraphicsProperties o)
        {
            base.AddObject(o);

            if (o is GraphicsStoryboard)
                AddStoryboard((GraphicsStoryboard)o);
        }

        /// <summary>
        /// RestartOnClock makes the timeline loop. The new one is begun before the old one is
        /// disposed.
        /// </summary>
        void UpdateContinuousTimeline(GraphicsTimeline t)
        {
            t.RestartOnClock = true;
            t.Begin();

            if (m_ContinuousTimeline != null)
                m_ContinuousTimeline.Dispose();

            m_ContinuousTimeline = t;
        }

        public void UpdateContinuousTimeline()
        {
            BeginStoryboard(GraphicsEventType.Continuous);
        }

        /// <summary>
        /// While the clock is stopped, earlier requests are discarded, so only the latest survives.
        /// While it runs, requests pile up in order.
        /// </summary>
        void QueueTimeline(GraphicsTimeline t)
        {
            lock (m_PendingTimelines) {
                // Clear pending timelines
                if (!m_Clock.Running)
                    ClearPendingTimelines();

                m_PendingTimelines.Enqueue(t);
            }
        }

        public override GraphicsClock GetClock()
        {
            return m_Clock;
        }

        /// <summary>
        /// Each timeline is finished before it is disposed. QueueTimeline and EndStoryboard call
        /// this while holding the queue lock.
        /// </summary>
        void ClearPendingTimelines()
        {
            foreach (var t in m_PendingTimelines) {
                t.Finish();
                t.Dispose();
            }
            m_PendingTimelines.Clear();
        }

        /// <summary>
        /// Completes the current timeline, but keeps whatever current frame so it can continue rendering
        /// </summary>
        public void EndStoryboard(bool clearPending = true)
        {
            // RenderObjects passes false so the rest of the queue survives. The current timeline
            // is finished but stays in m_Timeline until it is replaced.
            lock (m_PendingTimelines) {
                if (clearPending)
                    ClearPendingTimelines();

                if (m_Timeline != null) {
                    m_Timeline.Finish();
                }
            }
        }

        /// <summary>
        /// Serializes the whole composition as the root element of a new XML document.
        /// </summary>
        public GraphicsDocumentXML ToDocument()
        {
            var c = new XmlDocument();
            var cNode = ToXML(c, GraphicsXMLFlags.None);
            c.AppendChild(cNode);
            return new GraphicsDocumentXML(c);
        }

        public GraphicsDocumentZip ToZip(bool generalize)
        {
            var c = new XmlDocument();
            var cNode = ToXML(c, GraphicsXMLFlags.None);
            c.AppendChild(cNode);
            // Same serialization, packaged with the device bitmap cache; the generalize flag is
            // passed through unchanged.
            return new GraphicsDocumentZip(c, m_Device.BitmapCache, generalize);
        }

        /// <summary>
        /// The Begin/End pair around loading is kept balanced by the finally block even if loading
        /// throws. Timelines are stopped and the queue emptied before the content is cleared. The
        /// composition's own properties are read first, then its child objects.
        /// </summary>
        public void LoadDocument(GraphicsDocumentXML x)
        {
            m_Device.GetUserInterface().BeginObjectsUpdating();
            try {
                EndStoryboard(true);
                Clear();

                var comp = x.CompositionElement;
                FromXML(comp, null, null);

                ImportObjects(comp);

            } finally {
                m_Device.GetUserInterface().EndObjectsUpdating();
            }
        }

        /// <summary>
        /// Ends the current timeline and discards queued ones before emptying the content.
        /// </summary>
        public void CreateNew()
        {
            EndStoryboard();
            Clear();
        }
    }
}
