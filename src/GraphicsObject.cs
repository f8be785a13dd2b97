using System;
using System.Threading;
using System.Xml;

namespace GraphicsEngine
{
    /// <summary>
    /// An object of a composition. It renders into its own surface when invalidated, and the
    /// composition draws that surface at Location with Dimensions. Its data fields are applied on
    /// the render thread, when the root composition runs it as a task.
    /// </summary>
    public abstract class GraphicsObject : GraphicsCompositionProperties, IGraphicsTask, IGraphicsObject
    {
        public const string NAME_PROPERTY = "Name";
        public const string LOCATION_PROPERTY = "Location";
        public const string DIMENSIONS_PROPERTY = "Dimensions";
        public const string VISIBLE_PROPERTY = "Visible";
        public const string LOCKED_PROPERTY = "Locked";
        public const string DATA_FLAGS_PROPERTY = "DataFlags";
        public const string MASK_PROPERTY = "Mask";

        protected GraphicsDataImpl m_Data;
        protected GraphicsSurface m_Surface;
        private InvalidatedType m_Invalidated;
        private Thread m_RenderThread;

        protected GraphicsObject(GraphicsCompositionBase c) : base(c)
        {
            m_Data = new GraphicsDataImpl(this);
            m_Invalidated = InvalidatedType.Render;
            // Named after its class until it is given a name, so its data fields have an owner.
            AddProperty(NAME_PROPERTY, GetType().Name);
            AddProperty(LOCATION_PROPERTY, GraphicsVector.Zero);
            AddProperty(DIMENSIONS_PROPERTY, GraphicsVector.Zero);
            AddProperty(VISIBLE_PROPERTY, true);
            // Whether the editor keeps the object's proportions while it is resized.
            AddProperty(LOCKED_PROPERTY, GetDefaultLockedValue());
            AddProperty(DATA_FLAGS_PROPERTY, GraphicsDataFlags.None);
            AddProperty(MASK_PROPERTY, new GraphicsMask(c));
        }

        public string Name
        {
            get { return (string)GetProperty(NAME_PROPERTY).Value; }
            set { GetProperty(NAME_PROPERTY).Value = value; }
        }

        public GraphicsVector Location
        {
            get { return GetPropertyVector(LOCATION_PROPERTY); }
            set { SetPropertyVector(LOCATION_PROPERTY, value); }
        }

        public GraphicsVector Dimensions
        {
            get { return GetPropertyVector(DIMENSIONS_PROPERTY); }
            set { SetPropertyVector(DIMENSIONS_PROPERTY, value); }
        }

        public float X
        {
            get { return Location.X; }
            set { GraphicsVector v = Location; v.X = value; Location = v; }
        }

        public float Y
        {
            get { return Location.Y; }
            set { GraphicsVector v = Location; v.Y = value; Location = v; }
        }

        public float Width
        {
            get { return Dimensions.X; }
            set { GraphicsVector v = Dimensions; v.X = value; Dimensions = v; }
        }

        public float Height
        {
            get { return Dimensions.Y; }
            set { GraphicsVector v = Dimensions; v.Y = value; Dimensions = v; }
        }

        public float RenderWidth { get { return Width; } }
        public float RenderHeight { get { return Height; } }

        public bool Visible
        {
            get { return (bool)GetProperty(VISIBLE_PROPERTY).Value; }
            set { GetProperty(VISIBLE_PROPERTY).Value = value; }
        }

        public GraphicsMask Mask
        {
            get { return (GraphicsMask)GetProperty(MASK_PROPERTY).Value; }
        }

        public GraphicsDataFlags DataFlags
        {
            get { return (GraphicsDataFlags)GetProperty(DATA_FLAGS_PROPERTY).Value; }
        }

        public GraphicsCompositionBase OwnerComposition { get { return m_Composition; } }
        public InvalidatedType Invalidated { get { return m_Invalidated; } }
        public GraphicsSurface Surface { get { return m_Surface; } }

        protected virtual bool GetDefaultLockedValue()
        {
            return true;
        }

        /// <summary>
        /// Marks the object for rendering and its composition, up to the top one, for composing.
        /// </summary>
        public void Invalidate(InvalidatedType t)
        {
            if (m_RenderThread != Thread.CurrentThread)
                m_Invalidated = t;
            (m_Composition as GraphicsCompositionRenderBase)?.Invalidate();
        }

        /// <summary>
        /// What the render itself changes, such as an auto size, is drawn by it; an invalidation
        /// from another thread meanwhile renders the object again next time.
        /// </summary>
        public void Render(GraphicsContext ctx)
        {
            m_Invalidated = InvalidatedType.None;
            m_RenderThread = Thread.CurrentThread;
            try
            {
                CreateSurface();
                OnRender(ctx);
            }
            finally
            {
                m_RenderThread = null;
            }
        }

        protected virtual void OnRender(GraphicsContext ctx)
        {
        }

        /// <summary>
        /// Makes the surface again when the object's size has changed; an object of no size has
        /// none.
        /// </summary>
        protected virtual void CreateSurface()
        {
            GraphicsSize sz = new GraphicsSize((int)Math.Ceiling(RenderWidth), (int)Math.Ceiling(RenderHeight));
            if (m_Surface != null && m_Surface.Size == sz)
                return;
            m_Surface?.Dispose();
            m_Surface = null;
            if (sz.Width <= 0 || sz.Height <= 0)
                return;
            GraphicsSurfaceProperties props = default(GraphicsSurfaceProperties);
            props.Size = sz;
            props.Type = GraphicsSurfaceType.RenderTarget;
            m_Surface = m_Composition.Device.CreateSurface(props);
        }

        /// <summary>
        /// Null while the object has no data fields.
        /// </summary>
        public IGraphicsData GetData()
        {
            return m_Data.GetItems().Length > 0 ? m_Data : null;
        }

        void IGraphicsTask.Process()
        {
            IGraphicsDataItem[] items;
            while ((items = m_Data.GetNextPendingItems()) != null)
                OnProcessData(items);
        }

        /// <summary>
        /// Applies one batch of changed data items.
        /// </summary>
        protected virtual void OnProcessData(IGraphicsDataItem[] items)
        {
        }

        /// <summary>
        /// A copy in the same composition, made through the XML form.
        /// </summary>
        public virtual object Clone()
        {
            GraphicsObject o = (GraphicsObject)Activator.CreateInstance(GetType(), m_Composition);
            o.FromXML(ToXML(new XmlDocument(), GraphicsXMLFlags.None), null, null);
            return o;
        }

        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            if (e.Property.Name == DATA_FLAGS_PROPERTY)
                m_Data.SetFlags();
            // A move needs composing again, not rendering.
            if (e.Property.Name == LOCATION_PROPERTY)
                (m_Composition as GraphicsCompositionRenderBase)?.Invalidate();
            else
                Invalidate(InvalidatedType.Render);
            base.OnPropertyChanged(e);
        }

        protected override void DisposeInternal()
        {
            m_Surface?.Dispose();
            m_Surface = null;
            base.DisposeInternal();
        }
    }
}
