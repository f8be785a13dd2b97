namespace GraphicsEngine
{
    /// <summary>
    /// Abstract class representing a rendered frame.
    /// </summary>
    public abstract class GraphicsFrame
    {

        /// <summary>
        /// Timestamp, event and timeline state are all set together through Update.
        /// </summary>
        public long Timestamp
        {
            get { return m_Timestamp; }
        }
        public GraphicsTimelineState TimelineState
        {
            get { return m_TimelineState; }
        }
        public GraphicsEventType EventType
        {
            get { return m_EventType; }
        }
        

        private int m_Width = 0;
        private int m_Height = 0;
        private long m_Timestamp;
        private GraphicsTimelineState m_TimelineState;
        private GraphicsEventType m_EventType;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="w">Width</param>
        /// <param name="h">Height</param>
        public GraphicsFrame(int w, int h)
        {
            m_Width = w;
            m_Height = h;
        }
       

        /// <summary>
        /// Lets one frame object be reused for later renders without reallocating its pixel size.
        /// </summary>
        public void Update(long t, GraphicsEventType e, GraphicsTimelineState s)
        {
            m_EventType = e;
            m_Timestamp = t;
            m_TimelineState = s;
        }

        /// <summary>
        /// Width of the frame (in pixels)
        /// </summary>
        public int Width
        {
            get { return m_Width; }
        }

        /// <summary>
        /// Height of the frame (in pixels)
        /// </summary>
        public int Height
        {
            get { return m_Height; }
        }
    }
}
