/*
 * Same interpolation for three components, with a null endpoint read as the default vector; from
 * (0,0,0) to (10,20,-40) at 0.5 gives (5,10,-20). Positions outside 0 to 1 extrapolate.
 */
namespace GraphicsEngine
{
    public class VectorAnimatorAttribute : GraphicsAnimatorAttribute
    {
        public override object Animate(float position, object fromValue, object toValue)
        {
            GraphicsVector fv = fromValue == null ? default(GraphicsVector) : (GraphicsVector)fromValue;
            GraphicsVector tv = toValue == null ? default(GraphicsVector) : (GraphicsVector)toValue;
            GraphicsVector d = new GraphicsVector();
            d.X = fv.X + ((tv.X - fv.X) * position);
            d.Y = fv.Y + ((tv.Y - fv.Y) * position);
            d.Z = fv.Z + ((tv.Z - fv.Z) * position);
            return d;
        }
    }
}
