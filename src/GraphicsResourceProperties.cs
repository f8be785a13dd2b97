namespace GraphicsEngine
{
    /// <summary>
    /// A device-side object. A shared one, such as a cached bitmap, belongs to whoever handed it
    /// out and is not disposed by the properties that use it.
    /// </summary>
    public abstract class GraphicsResource : GraphicsBase
    {
        public bool Shared { get; set; }
    }

    /// <summary>
    /// Properties that the device turns into a resource. The resource is made when first asked
    /// for, and made again after Invalidate or any change of the properties.
    /// </summary>
    public abstract class GraphicsResourceProperties : GraphicsCompositionProperties, System.ICloneable
    {
        private GraphicsResource m_Resource;

        protected GraphicsResourceProperties(GraphicsCompositionBase c) : base(c)
        {
        }

        protected abstract GraphicsResource CreateResource();

        public abstract object Clone();

        /// <summary>
        /// Null while the device cannot make it yet, as for a bitmap still loading.
        /// </summary>
        public GraphicsResource Resource
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_Resource == null)
                        m_Resource = CreateResource();
                    return m_Resource;
                }
            }
        }

        public void Invalidate()
        {
            lock (m_Lock)
            {
                if (m_Resource != null && !m_Resource.Shared)
                    m_Resource.Dispose();
                m_Resource = null;
            }
        }

        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            Invalidate();
            base.OnPropertyChanged(e);
        }

        protected override void DisposeInternal()
        {
            Invalidate();
            base.DisposeInternal();
        }
    }

    /// <summary>
    /// Refers to another object of the composition by its name.
    /// </summary>
    public abstract class GraphicsObjectReference : GraphicsCompositionProperties
    {
        public const string OBJECT_PROPERTY = "Object";

        protected GraphicsObject m_Object;

        protected GraphicsObjectReference(GraphicsCompositionBase c) : base(c)
        {
            AddProperty(OBJECT_PROPERTY, "");
        }

        public string Object
        {
            get { return (string)GetProperty(OBJECT_PROPERTY).Value; }
            set { GetProperty(OBJECT_PROPERTY).Value = value; }
        }

        /// <summary>
        /// The object that RefreshObject found.
        /// </summary>
        public GraphicsObject ReferencedObject { get { return m_Object; } }

        /// <summary>
        /// Finds the object of that name among all the objects of the top composition; null when
        /// the name is empty or names nothing.
        /// </summary>
        public void RefreshObject()
        {
            m_Object = null;
            GraphicsCompositionRenderBase root = m_Composition.GetRootComposition() as GraphicsCompositionRenderBase;
            if (root == null || string.IsNullOrEmpty(Object))
                return;
            foreach (GraphicsObject o in root.GetAllObjects())
            {
                if (o.Name == Object)
                {
                    m_Object = o;
                    return;
                }
            }
        }
    }
}
