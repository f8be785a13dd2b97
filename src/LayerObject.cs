namespace GraphicsEngine
{
    /// <summary>
    /// A layer: an object whose content is a composition of its own, rendered into this object's
    /// surface. The layer composition has the object's size.
    /// </summary>
    [GraphicsXMLAttribute("Layer", true)]
    public class LayerObject : GraphicsObject
    {
        public const string COMPOSITION_PROPERTY = "Composition";

        private GraphicsCompositionLayer m_Layer;

        public LayerObject(GraphicsCompositionBase c) : base(c)
        {
            m_Layer = new GraphicsCompositionLayer(c);
            m_Layer.SetOwner(this);
            AddProperty(COMPOSITION_PROPERTY, m_Layer);
        }

        public GraphicsCompositionLayer Composition
        {
            get { return m_Layer; }
        }

        protected override void CreateSurface()
        {
            if (m_Surface == null || m_Surface.Size != m_Layer.Size)
                m_Layer.UpdateRenderTarget(ref m_Surface);
        }

        protected override void OnRender(GraphicsContext ctx)
        {
            m_Layer.Render();
        }

        /// <summary>
        /// A layer composition read from a document replaces the one made by the constructor.
        /// </summary>
        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            GraphicsProperty p = e.Property;
            if (p.Name == DIMENSIONS_PROPERTY)
            {
                m_Layer.Resize(new GraphicsSize((int)System.Math.Round(Width), (int)System.Math.Round(Height)));
            }
            else if (p.Name == COMPOSITION_PROPERTY && p.Value != (object)m_Layer)
            {
                GraphicsCompositionLayer old = m_Layer;
                m_Layer = (GraphicsCompositionLayer)p.Value;
                m_Layer.SetOwner(this);
                m_Surface = null;
                old.Dispose();
            }
            base.OnPropertyChanged(e);
        }
    }
}
