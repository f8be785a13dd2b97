/*
 * Concrete Triangle element for XML loading; its drawing and defaults come from
 * TriangleObjectBase.
 */
namespace GraphicsEngine
{
    [GraphicsXMLAttribute("Triangle", true)]
    public class TriangleObject : TriangleObjectBase
    {
        public TriangleObject(GraphicsCompositionBase c) : base(c)
        {
        }
    }
}
