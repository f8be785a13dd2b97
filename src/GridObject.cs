/*
 * Two editor overlays that draw guide lines with StrokeObjectBase.DrawShape: each constructor
 * gives a transparent fill and a partly see-through stroke, and each render clears the surface to
 * transparent, opens drawing on it, draws two-point lines or four-point outlines, and closes it.
 */
namespace GraphicsEngine
{
    /// <summary>
    /// Editor overlay: a grid of ten by ten cells over the whole document.
    /// </summary>
    public class GridObject : StrokeObjectBase
    {
        /// <summary>
        /// The loop runs i from 1 to CELLS - 1, so nine lines each way, and the document's outer
        /// edges are not drawn.
        /// </summary>
        const int CELLS = 10;

        public GridObject(GraphicsCompositionBase c) : base(c)
        {
            Fill.Color = ColorF.Transparent;
            StrokeBrush.Color = new ColorF(0.5F, 0.5F, 0.5F, 0.8F);
            StrokeThickness = 1;
        }

        protected override void OnRender(GraphicsContext ctx)
        {
            if (Surface == null)
                return;
            ctx.Clear(Surface, ColorF.Transparent);
            ctx.BeginRender(Surface);
            for (int i = 1; i < CELLS; i++)
            {
                // For a width of 1920 and i = 3 this gives 1920 * 3 / 10 = 576.
                float x = Width * i / CELLS;
                float y = Height * i / CELLS;
                // Two points make a line, not a filled polygon.
                DrawShape(ctx, new GraphicsVector2(x, 0), new GraphicsVector2(x, Height));
                DrawShape(ctx, new GraphicsVector2(0, y), new GraphicsVector2(Width, y));
            }
            ctx.EndRender();
        }
    }

    /// <summary>
    /// Editor overlay: the action-safe area (90% of the document) and the title-safe area (80%).
    /// </summary>
    public class SafeAreaObject : StrokeObjectBase
    {
        public SafeAreaObject(GraphicsCompositionBase c) : base(c)
        {
            Fill.Color = ColorF.Transparent;
            StrokeBrush.Color = new ColorF(1, 1, 0, 0.8F);
            StrokeThickness = 2;
        }

        protected override void OnRender(GraphicsContext ctx)
        {
            if (Surface == null)
                return;
            ctx.Clear(Surface, ColorF.Transparent);
            ctx.BeginRender(Surface);
            DrawArea(ctx, 0.05F);
            DrawArea(ctx, 0.1F);
            ctx.EndRender();
        }

        private void DrawArea(GraphicsContext ctx, float margin)
        {
            // For 1920 by 1080 and a margin of 0.05: l 96, t 54, r 1824, b 1026.
            float l = Width * margin, t = Height * margin, r = Width - l, b = Height - t;
            DrawShape(ctx, new GraphicsVector2(l, t), new GraphicsVector2(r, t), new GraphicsVector2(r, b), new GraphicsVector2(l, b));
        }
    }
}
