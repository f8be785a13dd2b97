/*
 * Runs a set of animations against a clock. Each frame tick from the attached clock calls Tick
 * under m_Lock. Tick renders every animation at the current clock time, works out whether the
 * timeline is running, holding or finished, raises PositionChanged and then moves the time forward
 * one frame interval. Begin and Finish reset the clock time and start or end every animation. Tick
 * does nothing while the state is None or Stopped, so Begin must be called first. Entering Stopped
 * or Holding sets a pending flag that callers poll and clear with CheckEventPending, and the query
 * methods scan the animations by property, object and position.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GraphicsEngine {
    [GraphicsXMLAttribute("Timeline", true)]
    // Represents a Graphics timeline
    public class GraphicsTimeline : GraphicsProperties {
        #region - member vars -
        /// <summary>
        /// Cached copy of the Animations property value, refreshed in OnPropertyChanged. The query
        /// methods, Begin and Finish read this cache, while Tick and the refresh methods read the
        /// property directly.
        /// </summary>
        private GraphicsPropertiesList m_Animations;
        #endregion

        private GraphicsClock _m_Clock;

        /// <summary>
        /// Replacing the clock moves the FrameTick and RunningChanged subscriptions from the old
        /// clock to the new one. The setter is synchronized on this instance, and setting null only
        /// unsubscribes.
        /// </summary>
        public virtual GraphicsClock m_Clock {
            get {
                return _m_Clock;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                // New delegates over the same instance methods compare equal to the ones added
                // earlier, so they can remove those subscriptions.
                GraphicsClock.FrameTickEventHandler tickHandler = new GraphicsClock.FrameTickEventHandler(m_Clock_FrameTick);
                GraphicsClock.RunningChangedEventHandler runningHandler = new GraphicsClock.RunningChangedEventHandler(m_Clock_RunningChanged);
                GraphicsClock clock = _m_Clock;
                if (clock != null) {
                    clock.FrameTick -= tickHandler;
                    clock.RunningChanged -= runningHandler;
                }
                _m_Clock = value;
                clock = _m_Clock;
                if (clock != null) {
                    clock.FrameTick += tickHandler;
                    clock.RunningChanged += runningHandler;
                }
            }
        }

        /// <summary>
        /// Current position in seconds. Begin and Finish reset it to 0, and each Tick that is not
        /// stopped adds m_Interval after rendering.
        /// </summary>
        private float m_ClockTime;
        private float m_Interval;

        public const string ANIMATIONS_PROPERTY = "Animations";
        public delegate void PositionChangedEventHandler(object sender, EventArgs e);
        private PositionChangedEventHandler PositionChangedEvent;

        public GraphicsEventType EventType {
            get { return m_EventType; }
        }

        public bool RestartOnClock {
            get { return m_ClockRestart; }
            set { m_ClockRestart = value; }
        }

        private GraphicsTimelineState m_State;
        public GraphicsTimelineState State {
            get { return m_State; }
        }

        /// <summary>
        /// True only in Holding or Stopped. OnStateChanged uses it to decide whether to flag a
        /// pending event.
        /// </summary>
        public bool StoppedOrHolding {
            get {
                if (m_State == GraphicsTimelineState.Holding || m_State == GraphicsTimelineState.Stopped)
                    return true;
                return false;
            }
        }

        public event PositionChangedEventHandler PositionChanged {
            add {
                PositionChangedEventHandler positionChangedEventHandler;
                PositionChangedEventHandler oldValue = PositionChangedEvent;
                // Lock-free add: combines onto the delegate last read and retries if another
                // thread replaced the field before the CompareExchange succeeded.
                do {
                    positionChangedEventHandler = oldValue;
                    PositionChangedEventHandler positionChangedEventHandler2 = (PositionChangedEventHandler)Delegate.Combine(positionChangedEventHandler, value);
                    oldValue = Interlocked.CompareExchange(ref PositionChangedEvent, positionChangedEventHandler2, positionChangedEventHandler);
                }
                while ((object)oldValue != (object)positionChangedEventHandler);
            }
            remove {
                PositionChangedEventHandler positionChangedEventHandler;
                PositionChangedEventHandler oldValue = PositionChangedEvent;
                // Same retry loop as add, using Delegate.Remove so a concurrent add or remove is
                // not lost.
                do {
                    positionChangedEventHandler = oldValue;
                    PositionChangedEventHandler positionChangedEventHandler2 = (PositionChangedEventHandler)Delegate.Remove(positionChangedEventHandler, value);
                    oldValue = Interlocked.CompareExchange(ref PositionChangedEvent, positionChangedEventHandler2, positionChangedEventHandler);
                }
                while ((object)oldValue != (object)positionChangedEventHandler);
            }
        }
        #region - overrides -
        /// <summary>
        /// When the Animations property is replaced, this keeps m_Animations pointing at the list
        /// now stored under it.
        /// </summary>
        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e) {
            if (e.Property.Name == ANIMATIONS_PROPERTY)
                m_Animations = Animations;
            base.OnPropertyChanged(e);
        }
        #endregion
        #region - methods -
        public GraphicsTimeline(GraphicsClock c, GraphicsEventType e) {
            m_Animations = new GraphicsPropertiesList();
            m_Interval = 1.0f / 60.0f;
            m_State = GraphicsTimelineState.None;
            m_EventType = GraphicsEventType.None;
            m_Timestamp = 0;
            m_EventPending = false;
            m_ID = Guid.NewGuid();
            // Seconds per frame from the clock's rate, replacing the 1/60 default. With FPS 25/1
            // this is 1/25 = 0.04, so each Tick advances 0.04 seconds. The clock is read here
            // before it is attached, so c must not be null.
            m_Interval = (float)((double)c.FPS.Denominator / c.FPS.Numerator);
            AddProperty(ANIMATIONS_PROPERTY, m_Animations);
            m_Clock = c;
            m_EventType = e;
        }

        /// <summary>
        /// Only a real change runs OnStateChanged, so setting Stopped twice in a row flags at most
        /// one pending event.
        /// </summary>
        protected void SetState(GraphicsTimelineState s) {
            if (m_State != s) {
                m_State = s;
                OnStateChanged();
            }
        }

        protected void OnPositionChanged() {
            PositionChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        protected void OnStateChanged() {
            if (StoppedOrHolding)
                m_EventPending = true;
        }

        /// <summary>
        /// Test-and-clear: returns true once per pending event, then false until the timeline
        /// enters Stopped or Holding again.
        /// </summary>
        public bool CheckEventPending() {
            if (m_EventPending) {
                m_EventPending = false;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Matches by property reference with an inclusive range, so an animation from 1 to 3 is
        /// found at positions 1, 2 and 3.
        /// </summary>
        public GraphicsAnimation[] Find(GraphicsProperty prop, float pos) {
            List<GraphicsAnimation> res = new List<GraphicsAnimation>();
            for (int i = 0; i <= m_Animations.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)m_Animations[i];
                if (a.CurrentProperty == prop && a.StartPosition <= pos && a.StopPosition >= pos)
                    res.Add(a);
            }
            return res.ToArray();
        }
        /// <summary>
        /// Returns the animation for prop with the earliest start strictly after pos, or null.
        /// Equal starts keep the first in list order. For example, starts 2, 5 and 4 with pos 3
        /// return the one starting at 4.
        /// </summary>
        public GraphicsAnimation GetNext(GraphicsProperty prop, float pos) {
            GraphicsAnimation ret = null;
            for (int i = 0; i <= m_Animations.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)m_Animations[i];
                if (a.CurrentProperty == prop && a.StartPosition > pos)
                    if (ret == null) {
                        ret = a;
                    } else {
                        if (a.StartPosition < ret.StartPosition)
                            ret = a;
                    }
            }
            return ret;
        }
        /// <summary>
        /// Mirror of GetNext: returns the latest stop strictly before pos, or null, and keeps the
        /// first in list order on ties.
        /// </summary>
        public GraphicsAnimation GetPrevious(GraphicsProperty prop, float pos) {
            GraphicsAnimation ret = null;
            for (int i = 0; i <= m_Animations.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)m_Animations[i];
                if (a.CurrentProperty == prop && a.StopPosition < pos)
                    if (ret == null) {
                        ret = a;
                    } else {
                        if (a.StopPosition > ret.StopPosition)
                            ret = a;
                    }
            }
            return ret;
        }
        /// <summary>
        /// Uses exact float equality, so pos must equal a stored start or stop value.
        /// </summary>
        public GraphicsAnimation[] FindAtKeyFrame(GraphicsObject obj, float pos) {
            List<GraphicsAnimation> res = new List<GraphicsAnimation>();
            for (int i = 0; i <= m_Animations.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)m_Animations[i];
                // The object must match, and the animation must start or stop at pos.
                if (a.CurrentObject == obj && (a.StartPosition == pos || a.StopPosition == pos))
                    res.Add(a);
            }
            return res.ToArray();
        }
        public GraphicsAnimation[] Find(GraphicsObject obj) {
            List<GraphicsAnimation> res = new List<GraphicsAnimation>();
            for (int i = 0; i <= m_Animations.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)m_Animations[i];
                if (a.CurrentObject == obj)
                    res.Add(a);
            }
            return res.ToArray();
        }
        /// <summary>
        /// A null obj or prop matches any value. 0 is always included, duplicates are dropped by
        /// exact equality and the result is sorted ascending. For example, animations 0–2 and 1–3
        /// give [0, 1, 2, 3].
        /// </summary>
        public float[] GetKeyFrames(GraphicsObject obj, string prop) {
            List<float> res = new List<float>();
            res.Add(0f);
            for (int i = 0; i <= m_Animations.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)m_Animations[i];
                if (obj == null || a.CurrentObject == obj)
                    if ((prop == null) || a.Property == prop) {
						if (!res.Contains(a.StartPosition))
							res.Add(a.StartPosition);
						if (!res.Contains(a.StopPosition))
							res.Add(a.StopPosition);
                    }
            }
            res.Sort();
            return res.ToArray();
        }
        /// <summary>
        /// Latest stop position among animations with this property name. Returns 0 when none
        /// match.
        /// </summary>
        public float GetDurationByProperty(string prop) {
            float ret = 0;
            for (int i = 0; i <= m_Animations.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)m_Animations[i];
                if (a.Property == prop && a.StopPosition > ret) {
                    ret = a.StopPosition;
                }
            }
            return ret;
        }
        /// <summary>
        /// Sets Running before starting the animations. Running does not set the pending flag.
        /// </summary>
        public void Begin() {
            m_ClockTime = 0f;
            SetState(GraphicsTimelineState.Running);

            lock (m_Lock) {
                for (int i = 0; i <= m_Animations.Count - 1; i++)
                    ((GraphicsAnimation)m_Animations[i]).Begin();
            }
        }

        /// <summary>
        /// Every animation is finished before the state becomes Stopped. A change to Stopped flags
        /// a pending event, and the position then returns to 0.
        /// </summary>
        public void Finish() {
            lock (m_Lock) {
                for (int i = 0; i <= m_Animations.Count - 1; i++)
                    ((GraphicsAnimation)m_Animations[i]).Finish();
                SetState(GraphicsTimelineState.Stopped);
                m_ClockTime = 0;
            }
        }
        private long m_Timestamp;

        public long Timestamp {
            get {
                return m_Timestamp;
            }
        }

        public void Tick() {
            // Position in TimeSpan ticks, 10,000,000 per second, so clock time 0.5 gives
            // 5,000,000. It is computed before the state check, so it is refreshed even when
            // stopped.
            m_Timestamp = (long)Math.Round(m_ClockTime * TimeSpan.TicksPerSecond);
            if (m_State == GraphicsTimelineState.Stopped || m_State == GraphicsTimelineState.None)
                return;
            var anims = Animations;
            // Starts at Stopped. Any animation whose stop is after the clock time, or equals 1000,
            // makes it Running. Otherwise an active animation makes it Holding. Running wins over
            // Holding in any list order.
            var states = GraphicsTimelineState.Stopped;
            // do all animations
            for (int i = 0; i <= anims.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)anims[i];
                a.Render(this, m_ClockTime);
                if (a.StopPosition > m_ClockTime || a.StopPosition == 1000)
                    states = GraphicsTimelineState.Running;
                else if (a.IsActive() && states == GraphicsTimelineState.Stopped)
                    states = GraphicsTimelineState.Holding;
            }

            // When no animation is running or active, Finish ends them all and resets the time.
            // The position is then neither reported nor advanced.
            if (states == GraphicsTimelineState.Stopped) {
                Finish();
                return;
            }
            // Only the switch to Holding is applied here. A timeline already in Holding stays
            // there even when an animation reports Running again.
            if (m_State != states && states == GraphicsTimelineState.Holding) {
                SetState(GraphicsTimelineState.Holding);
            }
            // Listeners are notified at the position just rendered, before the time advances.
            OnPositionChanged();
            m_ClockTime += m_Interval;
        }
        public void RefreshReferences() {
            var anims = Animations;
            for (int i = 0; i <= anims.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)anims[i];
                a.RefreshProperty();
            }
        }
        public void RefreshObjectNames() {
            var anims = Animations;
            for (int i = 0; i <= anims.Count - 1; i++) {
                GraphicsAnimation a = (GraphicsAnimation)anims[i];
                a.RefreshObjectName();
            }
        }
        /// <summary>
        /// Finish runs first, then clearing the clock unsubscribes both handlers. Base disposal
        /// runs under the same lock the clock handlers take.
        /// </summary>
        protected override void DisposeInternal() {
            Finish();
            m_Clock = null;
            lock (m_Lock) {
                base.DisposeInternal();

            }
        }
        #endregion
        public GraphicsPropertiesList Animations {
            get { return (GraphicsPropertiesList)GetProperty(ANIMATIONS_PROPERTY).Value; }
        }
        // IMPORTANT: we need to sync access to the timeline with rendering thread. we use a normal lock statement instead of the monitor logic
        // a little slower but allows us to mix locks on multiple timelines
        private void m_Clock_FrameTick(object sender, EventArgs e) {
            // The null check makes a tick that arrives after the clock is detached skip Tick.
            lock (m_Lock) {
                if (m_Clock != null)
                    Tick();
            }
        }
        /// <summary>
        /// When RestartOnClock is set and the clock has just started running, Finish then Begin
        /// restarts the timeline from position 0. A clock that stops changes nothing.
        /// </summary>
        private void m_Clock_RunningChanged(object sender, EventArgs e) {
            lock (m_Lock) {
                if (m_Clock != null && m_ClockRestart) {
                    // restart animation
                    if (m_Clock.Running) {
                        Finish();
                        Begin();
                    }
                }
            }
        }

        /// <summary>
        /// Identifier set to a new Guid in the constructor.
        /// </summary>
        internal Guid m_ID;
        private bool m_ClockRestart;
        private GraphicsEventType m_EventType;
        /// <summary>
        /// Set by OnStateChanged, cleared by CheckEventPending.
        /// </summary>
        private bool m_EventPending;
    }
}
