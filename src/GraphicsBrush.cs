namespace GraphicsEngine
{
    /// <summary>
    /// A solid colour to fill or stroke with.
    /// </summary>
    [GraphicsXMLAttribute("Brush", true)]
    public class GraphicsBrush : GraphicsResourceProperties
    {
        public const string TYPE_PROPERTY = "Type";
        public const string COLOR_PROPERTY = "Color";

        public GraphicsBrush(GraphicsCompositionBase c) : base(c)
        {
            AddProperty(TYPE_PROPERTY, GraphicsBrushType.Color);
            AddProperty(COLOR_PROPERTY, ColorF.White);
        }

        public GraphicsBrushType Type
        {
            get { return (GraphicsBrushType)GetProperty(TYPE_PROPERTY).Value; }
            set { GetProperty(TYPE_PROPERTY).Value = value; }
        }

        public ColorF Color
        {
            get { return (ColorF)GetProperty(COLOR_PROPERTY).Value; }
            set { GetProperty(COLOR_PROPERTY).Value = value; }
        }

        protected override GraphicsResource CreateResource()
        {
            return m_Composition.Device.CreateBrush(new GraphicsBrushProperties { Type = Type, Color = Color });
        }

        public override object Clone()
        {
            return new GraphicsBrush(m_Composition) { Type = Type, Color = Color };
        }
    }

    [GraphicsXMLAttribute("StrokeStyle", true)]
    public class GraphicsStrokeStyle : GraphicsResourceProperties
    {
        public GraphicsStrokeStyle(GraphicsCompositionBase c) : base(c)
        {
        }

        protected override GraphicsResource CreateResource()
        {
            return m_Composition.Device.CreateStrokeStyle(new GraphicsStrokeStyleProperties());
        }

        public override object Clone()
        {
            return new GraphicsStrokeStyle(m_Composition);
        }
    }

    /// <summary>
    /// A polygon, given through FromProperties.
    /// </summary>
    public class GraphicsShape : GraphicsResourceProperties
    {
        private GraphicsShapeProperties m_Properties = new GraphicsShapeProperties { Points = new GraphicsVector2[0] };

        public GraphicsShape(GraphicsCompositionBase c) : base(c)
        {
        }

        public void FromProperties(GraphicsShapeProperties p)
        {
            m_Properties = p;
            Invalidate();
        }

        protected override GraphicsResource CreateResource()
        {
            return m_Composition.Device.CreateShape(m_Properties);
        }

        public override object Clone()
        {
            GraphicsShape s = new GraphicsShape(m_Composition);
            s.FromProperties(new GraphicsShapeProperties { Points = (GraphicsVector2[])m_Properties.Points.Clone() });
            return s;
        }
    }

    /// <summary>
    /// A picture; GraphicsBitmapSource gets it from the bitmap cache.
    /// </summary>
    public abstract class GraphicsBitmap : GraphicsResourceProperties
    {
        protected GraphicsBitmap(GraphicsCompositionBase c) : base(c)
        {
        }
    }
}
