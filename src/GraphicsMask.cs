/*
 * A mask that names another object of a composition through the Object string inherited from
 * GraphicsObjectReference. Clone copies only the composition and that name. InitializeMask calls
 * RefreshObject when the resolved object and the name disagree.
 */
using System;

namespace GraphicsEngine
{
    [GraphicsXMLAttribute("Mask", true)]
    public class GraphicsMask : GraphicsObjectReference, ICloneable
    {
        public GraphicsMask(GraphicsCompositionBase c) : base(c)
        {
            
        }
        
        public object Clone()
        {
            GraphicsMask m = new GraphicsMask(m_Composition);
            m.Object = Object;
            return m;
        }
        
        public void InitializeMask()
        {
            // Refresh runs when a name is set but nothing is resolved yet, or an object is
            // resolved but the name is empty; otherwise the mask is left as it is.
            if (m_Object == null)
            {
                if (!string.IsNullOrEmpty(Object))
                    RefreshObject();
            }
            else
            {
                if (string.IsNullOrEmpty(Object))
                    RefreshObject();
            }
        }
    }
}
