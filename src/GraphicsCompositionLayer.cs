/*
 * A composition nested inside an owning object that renders its children into a render target of
 * its own. UpdateRenderTarget builds a BGRA target sized from this layer, with its viewport taken
 * from the parent, and hands back its surface. Render draws the objects and composes them only
 * while the layer is invalidated. The owner is set through SetOwner and reported by GetOwner
 * instead of walking the parent chain.
 */
using System.Drawing;

namespace GraphicsEngine
{
    [GraphicsXMLAttribute("Composition", true)]
    public class GraphicsCompositionLayer : GraphicsCompositionRenderBase
    {
        GraphicsObject m_Owner;
        protected GraphicsRenderTarget m_RenderTarget;
        protected bool m_AlwaysCreateRenderTarget;

        /// <summary>
        /// This will force the composition layer to always have a render target, even if there
        /// are no objects. Normally the linked layer object is only created when it contains 
        /// objects.
        /// </summary>
        public bool AlwaysCreateRenderTarget {
            get { return m_AlwaysCreateRenderTarget; }
            set { m_AlwaysCreateRenderTarget = value; }
        }

        public GraphicsCompositionLayer(GraphicsCompositionBase c) : base(c)
        {
            m_AlwaysCreateRenderTarget = false;
        }

        public void SetOwner(GraphicsObject l)
        {
            m_Owner = l;
        }

        public static bool operator !=(GraphicsCompositionLayer x, GraphicsCompositionLayer y)
        {
            // Defined in terms of == so the two operators always agree.
            if (x == y)
                return false;
            else
                return true;
        }

        public static bool operator ==(GraphicsCompositionLayer x, GraphicsCompositionLayer y)
        {
            // Casting to object forces reference comparison; without the casts this line would
            // call this operator again.
            return (object)x == (object)y;
        }

        public override GraphicsObject GetOwner()
        {
            return m_Owner;
        }

        /// <summary>
        /// Nothing happens at zero or negative size, or when there are no objects and
        /// AlwaysCreateRenderTarget is off, and s is then left unchanged. Otherwise a new target
        /// replaces the old one, which is disposed only after the new one exists. Then both this
        /// layer and its owner are invalidated.
        /// </summary>
        public void UpdateRenderTarget(ref GraphicsSurface s)
        {
            if (Width <= 0 || Height <= 0)
                return;

            var objects = m_Objects;

            if (m_AlwaysCreateRenderTarget || (objects != null && objects.Length > 0)) {
                GraphicsRenderTarget r = m_RenderTarget;

                // The viewport follows the parent composition's size rather than this layer's.
                GraphicsSize viewPort = m_Parent.Size;
                m_RenderTarget = CreateRenderTarget(GraphicsPixelFormat.BGRA);
                m_RenderTarget.ViewPortSize = viewPort;
                s = m_RenderTarget.Surface;

                // This will elminate circular references                
                if ((r != null))
                    r.Dispose();

                // Force a redraw 
                Invalidate();

                if ((m_Owner != null))
                    m_Owner.Invalidate(InvalidatedType.Render);
            }
        }



        /// <summary>
        /// Does nothing until UpdateRenderTarget has created a target. Objects render on every
        /// call, but composing happens only when the layer is invalidated.
        /// </summary>
        public void Render()
        {
            if (m_RenderTarget != null) {
                RenderObjects();

                if ((m_Invalidated != InvalidatedType.None)) {
                    BeginCompose(m_RenderTarget);

                    ComposeObjects();

                    EndCompose();
                }
            }
        }

        /// <summary>
        /// The render target is released before base disposal runs.
        /// </summary>
        override protected void DisposeInternal()
        {
            if (m_RenderTarget != null) {
                m_RenderTarget.Dispose();
                m_RenderTarget = null;
            }

            base.DisposeInternal();
        }

    }
}
