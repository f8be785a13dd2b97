using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace GraphicsEngine
{
    /// <summary>
    /// A composition that holds objects, renders the invalidated ones into their surfaces and
    /// composes them in order onto a render target. Tasks added from any thread run at the start
    /// of the next render pass, on the render thread.
    /// </summary>
    public abstract class GraphicsCompositionRenderBase : GraphicsCompositionBase
    {
        protected GraphicsObject[] m_Objects;
        protected InvalidatedType m_Invalidated;
        protected IGraphicsData m_Data;

        private Queue<IGraphicsTask> m_Tasks = new Queue<IGraphicsTask>();
        private GraphicsRenderTarget m_ComposeTarget;

        /// <summary>
        /// Set while a picture is made for use outside the editor, such as a thumbnail.
        /// </summary>
        public static bool HideEditor { get; set; }

        protected GraphicsCompositionRenderBase(GraphicsDevice dev) : base(dev)
        {
            m_Objects = new GraphicsObject[0];
            m_Invalidated = InvalidatedType.Render;
        }

        protected GraphicsCompositionRenderBase(GraphicsCompositionBase parent) : this(parent.Device)
        {
            m_Parent = parent;
        }

        public GraphicsObject[] Objects { get { return m_Objects; } }
        public int Count { get { return m_Objects.Length; } }
        public InvalidatedType Invalidated { get { return m_Invalidated; } }

        /// <summary>
        /// A silent change is the engine's own, as a ticker's; any other one refreshes the user
        /// interface's object list.
        /// </summary>
        public void Add(GraphicsObject o, bool silent)
        {
            lock (m_Lock)
                m_Objects = m_Objects.Concat(new GraphicsObject[] { o }).ToArray();
            if (!silent)
                RefreshUserInterface();
            Invalidate();
        }

        /// <summary>
        /// Disposes the object unless keep is set; only a change that is not silent reaches
        /// OnRemoved.
        /// </summary>
        public void Remove(GraphicsObject o, bool keep, bool silent)
        {
            lock (m_Lock)
                m_Objects = m_Objects.Where(x => x != o).ToArray();
            if (!silent)
            {
                OnRemoved(o);
                RefreshUserInterface();
            }
            if (!keep)
                o.Dispose();
            Invalidate();
        }

        private void RefreshUserInterface()
        {
            GraphicsUserInterface ui = m_Device.GetUserInterface();
            ui.BeginObjectsUpdating();
            ui.EndObjectsUpdating();
        }

        /// <summary>
        /// Passed up to the parent, so the top composition hears of objects removed from layers.
        /// </summary>
        protected virtual void OnRemoved(GraphicsObject o)
        {
            (m_Parent as GraphicsCompositionRenderBase)?.OnRemoved(o);
        }

        /// <summary>
        /// The objects and, after each layer, the objects inside it.
        /// </summary>
        public GraphicsObject[] GetAllObjects()
        {
            List<GraphicsObject> l = new List<GraphicsObject>();
            foreach (GraphicsObject o in m_Objects)
            {
                l.Add(o);
                if (o is LayerObject)
                    l.AddRange(((LayerObject)o).Composition.GetAllObjects());
            }
            return l.ToArray();
        }

        public IGraphicsData GetData()
        {
            return m_Data;
        }

        public void AddTask(IGraphicsTask t)
        {
            lock (m_Tasks)
                m_Tasks.Enqueue(t);
        }

        /// <summary>
        /// Marks the composition, and the object that shows it, for composing.
        /// </summary>
        public void Invalidate()
        {
            m_Invalidated = InvalidatedType.Render;
            GetOwner()?.Invalidate(InvalidatedType.Render);
        }

        /// <summary>
        /// A target of the composition's size; BGRA is the only pixel format.
        /// </summary>
        public GraphicsRenderTarget CreateRenderTarget(GraphicsPixelFormat f)
        {
            return new GraphicsRenderTarget(m_Device, Size);
        }

        /// <summary>
        /// Runs the tasks queued before this pass (a task that queues itself again runs at the next
        /// one), then renders each visible invalidated object, whose new surface needs composing.
        /// </summary>
        public virtual void RenderObjects()
        {
            int n;
            lock (m_Tasks)
                n = m_Tasks.Count;
            for (int i = 0; i < n; i++)
            {
                IGraphicsTask t;
                lock (m_Tasks)
                    t = m_Tasks.Dequeue();
                t.Process();
            }

            foreach (GraphicsObject o in m_Objects)
            {
                if (o.Visible && o.Invalidated != InvalidatedType.None)
                {
                    o.Render(m_Context);
                    m_Invalidated = InvalidatedType.Render;
                }
            }
        }

        /// <summary>
        /// An invalidation from another thread while the objects are composed composes them again
        /// next time.
        /// </summary>
        public void BeginCompose(GraphicsRenderTarget rt)
        {
            m_Invalidated = InvalidatedType.None;
            m_ComposeTarget = rt;
            m_Context.Clear(rt.Surface, ColorF.Transparent);
            m_Context.BeginRender(rt.Surface);
        }

        /// <summary>
        /// Draws the object's surface at its place, moved and scaled by the target's pan and zoom.
        /// An object whose mask names an object shows only where that object's surface, at its own
        /// place, is covered.
        /// </summary>
        public void ComposeObject(GraphicsObject o)
        {
            GraphicsSurface s = o.Surface;
            if (s == null)
                return;
            o.Mask.InitializeMask();
            GraphicsObject m = o.Mask.ReferencedObject;
            if (m == null || m.Surface == null)
                m_Context.DrawSurface(s, Place(o));
            else
                m_Context.DrawSurface(s, Place(o), m.Surface, Place(m));
        }

        private GraphicsRectangleF Place(GraphicsObject o)
        {
            GraphicsVector pz = m_ComposeTarget.PanZoom;
            return new GraphicsRectangleF(o.X * pz.Z + pz.X, o.Y * pz.Z + pz.Y, o.Width * pz.Z, o.Height * pz.Z);
        }

        public void ComposeObjects()
        {
            foreach (GraphicsObject o in m_Objects)
            {
                if (o.Visible)
                    ComposeObject(o);
            }
        }

        public void EndCompose()
        {
            m_Context.EndRender();
            m_ComposeTarget = null;
        }

        /// <summary>
        /// Scales every object's place and size, and the objects inside layers, by the factor.
        /// </summary>
        protected void ResizeObjects(float scale)
        {
            foreach (GraphicsObject o in m_Objects)
            {
                o.Location = new GraphicsVector(o.X * scale, o.Y * scale, o.Location.Z);
                o.Dimensions = new GraphicsVector(o.Width * scale, o.Height * scale, o.Dimensions.Z);
                if (o is LayerObject)
                    ((LayerObject)o).Composition.ResizeObjects(scale);
            }
        }

        /// <summary>
        /// Makes an object or storyboard from each child element that names a class.
        /// </summary>
        public void ImportObjects(XmlNode n)
        {
            foreach (XmlNode c in n.ChildNodes)
            {
                if (!(c is XmlElement))
                    continue;
                GraphicsProperties o = CreateFromXML(c, this);
                if (o != null)
                    AddObject(o);
            }
        }

        public virtual void ExportObjects(XmlNode n)
        {
            foreach (GraphicsObject o in m_Objects)
                n.AppendChild(o.ToXML(n.OwnerDocument, GraphicsXMLFlags.None));
        }

        public override XmlNode ToXML(XmlDocument doc, GraphicsXMLFlags flags)
        {
            XmlNode n = base.ToXML(doc, flags);
            ExportObjects(n);
            return n;
        }

        protected virtual void AddObject(GraphicsProperties o)
        {
            if (o is GraphicsObject)
                Add((GraphicsObject)o, true);
        }

        public virtual void Clear()
        {
            GraphicsObject[] objects;
            lock (m_Lock)
            {
                objects = m_Objects;
                m_Objects = new GraphicsObject[0];
            }
            foreach (GraphicsObject o in objects)
                o.Dispose();
            Invalidate();
        }

        protected override void DisposeInternal()
        {
            Clear();
            base.DisposeInternal();
        }
    }
}
