/*
 * A destination that hands out frames for rendering through GetNextFrame and takes them back
 * through ReturnFrame. Subclasses decide how frames are produced and reused.
 */
namespace GraphicsEngine
{
    public abstract class GraphicsFrameDestination : GraphicsDestination
    {
        // Returns a new frame for rendering. 
        public abstract GraphicsFrame GetNextFrame();

        public abstract void ReturnFrame(GraphicsFrame s);

        public GraphicsFrameDestination(GraphicsDevice dev) : base(dev)
        {
        }
    }
}
