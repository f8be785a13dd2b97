using System;

namespace GraphicsEngine
{
    /// <summary>
    /// Draws on surfaces. Drawing happens between BeginRender and EndRender on one surface.
    /// </summary>
    public abstract class GraphicsContext
    {
        public abstract void Clear(GraphicsSurface s, ColorF c);
        public abstract void BeginRender(GraphicsSurface s);
        public abstract void EndRender();
        public abstract void DrawFillShape(GraphicsDrawShapeProperties p);
        public abstract void DrawText(GraphicsText t, float x, float y);
        public abstract void CopySurface(GraphicsSurface src, GraphicsSurface dst);

        /// <summary>
        /// Draws the whole of src, scaled into dest, over what is already there.
        /// </summary>
        public abstract void DrawSurface(GraphicsSurface src, GraphicsRectangleF dest);

        /// <summary>
        /// As DrawSurface, with src's alpha scaled by that of mask drawn scaled into maskDest;
        /// nothing of src shows outside maskDest.
        /// </summary>
        public abstract void DrawSurface(GraphicsSurface src, GraphicsRectangleF dest, GraphicsSurface mask, GraphicsRectangleF maskDest);
        public abstract void DrawBitmap(GraphicsBitmapResource b, GraphicsRectangleF dest);
    }

    /// <summary>
    /// A 32-bit BGRA pixel buffer; Lock gives its first row, rows are Stride bytes apart.
    /// </summary>
    public abstract class GraphicsSurface : GraphicsBase
    {
        public abstract GraphicsSize Size { get; }
        public abstract int Stride { get; }
        public abstract IntPtr Lock();
        public abstract void Unlock();
    }

    /// <summary>
    /// A laid-out text; LayoutSize is the size its lines take.
    /// </summary>
    public abstract class GraphicsText : GraphicsBase
    {
        public abstract string Text { get; set; }
        public abstract GraphicsSize LayoutSize { get; }
    }

    /// <summary>
    /// The caller's window, which a swap chain presents to.
    /// </summary>
    public abstract class GraphicsWindow
    {
    }

    public abstract class GraphicsSwapChain : GraphicsBase
    {
        /// <summary>
        /// The size of the window's client area, which can change at any time.
        /// </summary>
        public abstract GraphicsSize Size { get; }

        /// <summary>
        /// Shows the surface in the window, scaled to its size.
        /// </summary>
        public abstract void Present(GraphicsSurface s);
    }

    /// <summary>
    /// The caller's editor: its object list, refreshed between BeginObjectsUpdating and
    /// EndObjectsUpdating, and its undo history.
    /// </summary>
    public abstract class GraphicsUserInterface
    {
        public abstract void BeginObjectsUpdating();
        public abstract void EndObjectsUpdating();
        public abstract void Checkpoint();
    }

    public abstract class GraphicsBrushResource : GraphicsResource
    {
    }

    public abstract class GraphicsStrokeStyleResource : GraphicsResource
    {
    }

    public abstract class GraphicsShapeResource : GraphicsResource
    {
    }

    public abstract class GraphicsVertexBufferResource : GraphicsResource
    {
        public static GraphicsVertexDescription CreatePlane()
        {
            return new GraphicsVertexDescription(GraphicsGeometryType.Plane);
        }

        public static GraphicsVertexDescription CreateCube()
        {
            return new GraphicsVertexDescription(GraphicsGeometryType.Cube);
        }

        public static GraphicsVertexDescription CreateTriangle()
        {
            return new GraphicsVertexDescription(GraphicsGeometryType.Triangle);
        }
    }

    /// <summary>
    /// A surface to compose into, with the pan and zoom applied when composing: X and Y of
    /// PanZoom move, Z scales.
    /// </summary>
    public class GraphicsRenderTarget : GraphicsBase
    {
        private GraphicsSurface m_Surface;
        private GraphicsVector m_PanZoom;

        public GraphicsRenderTarget(GraphicsDevice dev, GraphicsSize sz)
        {
            GraphicsSurfaceProperties props = default(GraphicsSurfaceProperties);
            props.Size = sz;
            props.Type = GraphicsSurfaceType.RenderTarget;
            m_Surface = dev.CreateSurface(props);
            AddDisp(m_Surface);
            ViewPortSize = sz;
            m_PanZoom = new GraphicsVector(0, 0, 1);
        }

        public GraphicsSurface Surface { get { return m_Surface; } }

        /// <summary>
        /// The size of the composition that shows this target.
        /// </summary>
        public GraphicsSize ViewPortSize { get; set; }

        public GraphicsVector PanZoom { get { return m_PanZoom; } }

        public void SetPanZoom(GraphicsVector panZoom)
        {
            m_PanZoom = panZoom;
        }
    }

    /// <summary>
    /// Hands each undo step to the user interface it was given.
    /// </summary>
    public class GraphicsEditorUndo
    {
        private GraphicsUserInterface m_UserInterface;

        public GraphicsEditorUndo(GraphicsUserInterface ui)
        {
            m_UserInterface = ui;
        }

        public void Checkpoint()
        {
            m_UserInterface.Checkpoint();
        }
    }
}
