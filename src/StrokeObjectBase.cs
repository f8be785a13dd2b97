/*
 * Registers four named properties (fill, stroke brush, stroke thickness, stroke style) that the
 * accessors read back by name, and DrawShape draws a polygon with their current values. Subclasses
 * set these in their constructors and call DrawShape from OnRender between BeginRender and
 * EndRender.
 */
namespace GraphicsEngine
{
    /// <summary>
    /// An object drawn as shapes, filled with Fill and outlined with StrokeBrush.
    /// </summary>
    public abstract class StrokeObjectBase : GraphicsObject
    {
        public const string FILL_PROPERTY = "Fill";
        public const string STROKE_BRUSH_PROPERTY = "StrokeBrush";
        public const string STROKE_THICKNESS_PROPERTY = "StrokeThickness";
        public const string STROKE_STYLE_PROPERTY = "StrokeStyle";

        protected StrokeObjectBase(GraphicsCompositionBase c) : base(c)
        {
            // Defaults: fill as the brush's constructor leaves it, black stroke, thickness 0;
            // StubContext.DrawFillShape draws no outline unless the width is above 0.
            AddProperty(FILL_PROPERTY, new GraphicsBrush(c));
            AddProperty(STROKE_BRUSH_PROPERTY, new GraphicsBrush(c) { Color = ColorF.Black });
            AddProperty(STROKE_THICKNESS_PROPERTY, 0.0F);
            AddProperty(STROKE_STYLE_PROPERTY, new GraphicsStrokeStyle(c));
        }

        public GraphicsBrush Fill
        {
            get { return (GraphicsBrush)GetProperty(FILL_PROPERTY).Value; }
        }

        public GraphicsBrush StrokeBrush
        {
            get { return (GraphicsBrush)GetProperty(STROKE_BRUSH_PROPERTY).Value; }
        }

        public float StrokeThickness
        {
            get { return GetPropertySingle(STROKE_THICKNESS_PROPERTY); }
            set { SetPropertySingle(STROKE_THICKNESS_PROPERTY, value); }
        }

        public GraphicsStrokeStyle StrokeStyle
        {
            get { return (GraphicsStrokeStyle)GetProperty(STROKE_STYLE_PROPERTY).Value; }
        }

        /// <summary>
        /// Draws one polygon with this object's fill and stroke, inside BeginRender and EndRender.
        /// </summary>
        protected void DrawShape(GraphicsContext ctx, params GraphicsVector2[] points)
        {
            // A new shape is built for each call and disposed once drawn, so nothing is cached
            // between renders.
            using (GraphicsShape s = new GraphicsShape(m_Composition))
            {
                s.FromProperties(new GraphicsShapeProperties { Points = points });
                // Each call reads the four properties afresh, so a change takes effect at the next
                // draw.
                ctx.DrawFillShape(new GraphicsDrawShapeProperties { Shape = s, FillBrush = Fill, StrokeBrush = StrokeBrush, StrokeWidth = StrokeThickness, StrokeStyle = StrokeStyle });
            }
        }
    }
}
