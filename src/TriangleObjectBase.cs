/*
 * Draws a filled, stroked triangle onto the element's surface, filled green by default. OnRender
 * insets the drawing area with CalculatePadding so the stroke fits, then builds a three-point
 * shape. The shape is an upward triangle with its apex at the top centre or, when m_RightAngle is
 * set, a right triangle with the right angle at the bottom left. It is filled and stroked on a
 * cleared surface.
 */
using System;

namespace GraphicsEngine
{
    public abstract class TriangleObjectBase : StrokeObjectBase
    {
        public TriangleObjectBase(GraphicsCompositionBase c) : base(c)
        {
            m_RightAngle = false;
            Fill.Color = ColorF.Green;
        }

        protected bool m_RightAngle;

        /// <summary>
        /// Half of the stroke lies outside each edge. angle is half the apex angle; the slanted
        /// sides push the apex down by sw/sin(angle) and the base corners in by sw/cos(angle).
        /// Example: 100 by 100 with stroke 4 gives angle 0.4636 and insets of 4.47 at the top and
        /// 2.24 at the sides, so the drawing rect is at 2.24, 4.47 with size 95.53 by 93.53.
        /// </summary>
        private GraphicsRectangleF CalculatePadding(GraphicsRectangleF r, float sw)
        {
            sw /= 2;
            float angle = (float)Math.Atan2(r.Width / 2, r.Height);
            float lWidth = (float)(sw / Math.Sin(angle));
            double angle2 = (Math.PI / 2) - angle;
            float lHeight = (float)(sw / Math.Sin(angle2));

            return new GraphicsRectangleF(lHeight, lWidth, lHeight * 2, lWidth + sw);
        }

        protected override void OnRender(GraphicsContext ctx)
        {
            GraphicsDrawShapeProperties t = new GraphicsDrawShapeProperties();
            t.FillBrush = Fill;
            t.StrokeBrush = StrokeBrush;
            t.StrokeWidth = StrokeThickness;
            t.StrokeStyle = StrokeStyle;

            GraphicsRectangleF r = new GraphicsRectangleF(0, 0, RenderWidth, RenderHeight);
            // Inset by the stroke's reach, so the whole stroke stays on the surface.
            GraphicsRectangleF p = CalculatePadding(r, StrokeThickness);
            r = new GraphicsRectangleF(p.X, p.Y, r.Width - p.Width, r.Height - p.Height);

            // A stroke too thick for the size leaves no area, and the method returns before
            // clearing, so the surface keeps its previous content.
            if (r.Width <= 0 || r.Height <= 0) return;

            GraphicsShape s = new GraphicsShape(m_Composition);
            GraphicsShapeProperties sprop = new GraphicsShapeProperties();
            if (m_RightAngle == true)
            {
                sprop.Points = new GraphicsVector2[] { new GraphicsVector2(r.Left, r.Top), new GraphicsVector2(r.Left, r.Bottom), new GraphicsVector2(r.Right, r.Bottom) };
            }
            else
            {
                sprop.Points = new GraphicsVector2[] { new GraphicsVector2(r.Left, r.Bottom), new GraphicsVector2(r.Right, r.Bottom), new GraphicsVector2(r.X + (r.Width / 2), r.Top) };
            }
            s.FromProperties(sprop);

            t.Shape = s;
            ctx.Clear(Surface, ColorF.Transparent);
            ctx.BeginRender(Surface);
            ctx.DrawFillShape(t);
            ctx.EndRender();

            s.Dispose();
        }
    }
}
