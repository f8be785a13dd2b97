/*
 * Linear interpolation between two GraphicsVector2 values, with a null endpoint read as the
 * default vector; from (0,10) to (20,30) at position 0.25 gives (5,15). Positions are not clamped.
 */
namespace GraphicsEngine
{
    public class Vector2AnimatorAttribute : GraphicsAnimatorAttribute
    {
        public override object Animate(float position, object fromValue, object toValue)
        {
            GraphicsVector2 fv = fromValue == null ? default(GraphicsVector2) : (GraphicsVector2)fromValue;
            GraphicsVector2 tv = toValue == null ? default(GraphicsVector2) : (GraphicsVector2)toValue;
            GraphicsVector2 d = new GraphicsVector2();
            d.X = fv.X + ((tv.X - fv.X) * position);
            d.Y = fv.Y + ((tv.Y - fv.Y) * position);
            return d;
        }
    }
}
