/*
 * Base class for the device's effect objects. It keeps a copy of the settings it was built from,
 * readable through Properties, and leaves inputs and output to subclasses. Render does nothing
 * unless a subclass overrides it.
 */
namespace GraphicsEngine
{
    public abstract class GraphicsEffectResource : GraphicsResource
    {
        protected GraphicsEffectProperties m_Properties;
        public abstract void SetInput(int index, GraphicsEffectSurface src);
        public abstract GraphicsEffectSurface GetOutput();

        public GraphicsEffectProperties Properties
        {
            get { return m_Properties; }
        }

        public GraphicsEffectResource(GraphicsEffectProperties props)
        {
            this.m_Properties = props;
        }

        public virtual void Render() { }
    }
}
