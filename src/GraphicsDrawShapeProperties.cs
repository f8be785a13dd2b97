/*
 * Plain holder grouping a shape with its fill brush and stroke settings.
 */
namespace GraphicsEngine
{
  public class GraphicsDrawShapeProperties
  {
    public GraphicsShape Shape;
    public GraphicsBrush FillBrush;
    public GraphicsBrush StrokeBrush;
    public float StrokeWidth;
    public GraphicsStrokeStyle StrokeStyle;
  }
}
