/*
 * Stores a composition's width and height as named properties and keeps a cached size and aspect
 * ratio in step with them. A change to either property reaches OnPropertyChanged, which rebuilds
 * the size, recomputes the ratio and raises Resized. Compositions form a chain through m_Parent.
 * The root, owner and clock lookups walk up that chain until a type overrides them.
 */
using System;
using System.Drawing;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace GraphicsEngine
{
	[GraphicsXMLAttribute("CompositionBase", true)]
	public class GraphicsCompositionBase : GraphicsProperties
    {
        public event ResizedEventHandler Resized;
        public delegate void ResizedEventHandler(object sender, EventArgs e);

		protected GraphicsDevice m_Device;
		protected GraphicsSize m_Size;
        protected float m_AspectRatio;
		protected GraphicsContext m_Context;

        protected GraphicsCompositionBase m_Parent;

		public const string WIDTH_PROPERTY = "Width";
		public const string HEIGHT_PROPERTY = "Height";

        public GraphicsCompositionBase Parent {
            get { return m_Parent; }
        }

		public GraphicsDevice Device {
			get { return m_Device; }
		}

		public GraphicsSize Size {
			get { return m_Size; }
		}

		public int Width {
			get { return Conversions.ToInteger(GetProperty(WIDTH_PROPERTY).Value); }
		}

		public int Height {
			get { return Conversions.ToInteger(GetProperty(HEIGHT_PROPERTY).Value); }
		}

        public float AspectRatio {
            get { return m_AspectRatio; }
        }

		/// <summary>
		/// Properties declared on a composition resolve to that composition itself, rather than to
		/// some other composition.
		/// </summary>
		protected override GraphicsCompositionBase GetCompositionForProperty(GraphicsProperty p)
		{
			return this;
		}

        /// <summary>
        /// Recurses up the parent chain; a composition with no parent is its own root.
        /// </summary>
        public GraphicsCompositionBase GetRootComposition()
        {
            if ((m_Parent != null))
                return m_Parent.GetRootComposition();
            else
                return this;
        }

        /// <summary>
        /// A base composition has no owner of its own, so at the root this returns null; the layer
        /// overrides it to return its stored owner instead.
        /// </summary>
        public virtual GraphicsObject GetOwner()
        {
            if ((m_Parent != null))
                return m_Parent.GetOwner();
            return null;
        }

        public virtual GraphicsClock GetClock()
        {
            if ((m_Parent != null))
                return m_Parent.GetClock();
            else
                return null;
        }

        /// <summary>
        /// dev must be non-null because GetContext is called on it. Width and Height begin at 0,
        /// and callers set a real size afterwards, as the GraphicsComposition constructor does.
        /// </summary>
        public GraphicsCompositionBase(GraphicsDevice dev)
        {
            m_Device = dev;
            m_Context = dev.GetContext();

            AddProperty(WIDTH_PROPERTY, 0);
            AddProperty(HEIGHT_PROPERTY, 0);
        }

        /// <summary>
        /// Width is assigned before Height, so anything reacting to the first change sees the new
        /// width paired with the old height.
        /// </summary>
        public virtual void Resize(GraphicsSize sz)
        {
            GetProperty(WIDTH_PROPERTY).Value = sz.Width;
            GetProperty(HEIGHT_PROPERTY).Value = sz.Height;
        }

        protected virtual void OnResize()
        {
            if (Resized != null)
                Resized(this, EventArgs.Empty);
        }

        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            var p = e.Property;
            // The base handler runs first, before the cached size and ratio are updated.
            base.OnPropertyChanged(e);

            // The compare flag false selects ordinal, case-sensitive matching, so "width" would
            // not count as a size change.
            if (Operators.CompareString(p.Name, WIDTH_PROPERTY, false) == 0 || Operators.CompareString(p.Name, HEIGHT_PROPERTY, false) == 0) {
                m_Size = new GraphicsSize(Width, Height);

                // Divided in double and then narrowed: 1920 by 1080 gives 1.777..., stored as
                // about 1.7778f. With Height 0 this gives Infinity, or NaN if Width is also 0,
                // rather than throwing.
                m_AspectRatio = (float)((double)Width / Height);

                OnResize();
            }
        }
	}

    /// <summary>
    /// Event data pairing a render target with the context used to draw into it.
    /// </summary>
    public class GraphicsCompositionEventArgs : EventArgs
    {
        public GraphicsRenderTarget RenderTarget;
        public GraphicsContext Context;

        public GraphicsCompositionEventArgs(GraphicsRenderTarget rt, GraphicsContext ctx)
        {
            this.RenderTarget = rt;
            this.Context = ctx;
        }
    }
}
