/*
 * A surface passed into or out of an effect, whose only contract is reporting its rectangle.
 */
namespace GraphicsEngine
{
    public abstract class GraphicsEffectSurface : GraphicsBase
    {
        public abstract GraphicsRectangleF GetRectangle();
    }
}
