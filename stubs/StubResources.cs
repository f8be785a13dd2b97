// Stand-in for the GPU renderer: surfaces, bitmaps, texts and the plain resources, held in
// System.Drawing objects or as the properties they were made from.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace GraphicsEngine.Stubs
{
    /// <summary>
    /// A 32-bit ARGB bitmap (BGRA in memory), Width * 4 bytes a row.
    /// </summary>
    public class StubSurface : GraphicsSurface
    {
        private readonly Bitmap m_Bitmap;
        private BitmapData m_Locked;

        public StubSurface(GraphicsSize size)
        {
            m_Bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        }

        internal Bitmap Bitmap { get { return m_Bitmap; } }

        public override GraphicsSize Size { get { return new GraphicsSize(m_Bitmap.Width, m_Bitmap.Height); } }

        // Read before Lock; LockBits in Format32bppArgb gives rows of exactly Width * 4 bytes.
        public override int Stride { get { return m_Bitmap.Width * 4; } }

        public override IntPtr Lock()
        {
            m_Locked = m_Bitmap.LockBits(new Rectangle(0, 0, m_Bitmap.Width, m_Bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            return m_Locked.Scan0;
        }

        public override void Unlock()
        {
            if (m_Locked != null)
                m_Bitmap.UnlockBits(m_Locked);
            m_Locked = null;
        }

        protected override void DisposeInternal()
        {
            m_Bitmap.Dispose();
            base.DisposeInternal();
        }
    }

    /// <summary>
    /// A picture held as a 32-bit ARGB bitmap.
    /// </summary>
    public class StubBitmap : GraphicsBitmapResource
    {
        private readonly Bitmap m_Bitmap;

        public StubBitmap(Bitmap b, string source) : base(new GraphicsSize(b.Width, b.Height), source)
        {
            m_Bitmap = b;
        }

        internal Bitmap Bitmap { get { return m_Bitmap; } }

        protected override void DisposeInternal()
        {
            m_Bitmap.Dispose();
            base.DisposeInternal();
        }
    }

    /// <summary>
    /// A text in one System.Drawing font and colour, wrapped to the layout's width when it wraps.
    /// The colour is the fill brush's when the text is made (black without a fill brush); the
    /// stroke is not drawn.
    /// </summary>
    public class StubText : GraphicsText
    {
        private readonly Font m_Font;
        private readonly StringFormat m_Format;
        private readonly Color m_Color;
        private readonly float m_WrapWidth;
        private string m_Text = "";

        public StubText(GraphicsTextProperties props)
        {
            FontStyle style = FontStyle.Regular;
            if (props.Weight >= GraphicsFontWeight.Bold)
                style |= FontStyle.Bold;
            if (props.Style == GraphicsFontStyle.Italic)
                style |= FontStyle.Italic;
            m_Font = new Font(props.FontFamily, props.FontSize, style, GraphicsUnit.Pixel);
            m_Color = props.FillBrush == null ? Color.Black : StubDrawing.ToColor(props.FillBrush.Color);
            m_WrapWidth = props.WordWrapping == GraphicsWordWrapping.Wrap ? props.Width : 0;
            m_Format = new StringFormat();
            if (m_WrapWidth <= 0)
                m_Format.FormatFlags |= StringFormatFlags.NoWrap;
        }

        public override string Text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public override GraphicsSize LayoutSize
        {
            get
            {
                SizeF sz = Measure();
                // libgdiplus can report a wrapped layout a little wider than the box it wraps to.
                float w = m_WrapWidth > 0 ? Math.Min(sz.Width, m_WrapWidth) : sz.Width;
                return new GraphicsSize((int)Math.Ceiling(w), (int)Math.Ceiling(sz.Height));
            }
        }

        private SizeF Measure()
        {
            using (Bitmap scratch = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(scratch))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                if (m_WrapWidth > 0)
                    return g.MeasureString(m_Text, m_Font, new SizeF(m_WrapWidth, 999999F), m_Format);
                return g.MeasureString(m_Text, m_Font, PointF.Empty, m_Format);
            }
        }

        /// <summary>
        /// Draws the text with its top left at (x, y), laid out as it was measured.
        /// </summary>
        internal void Draw(Graphics g, float x, float y)
        {
            using (SolidBrush b = new SolidBrush(m_Color))
            {
                if (m_WrapWidth > 0)
                    g.DrawString(m_Text, m_Font, b, new RectangleF(x, y, m_WrapWidth, 999999F), m_Format);
                else
                    g.DrawString(m_Text, m_Font, b, new PointF(x, y), m_Format);
            }
        }

        protected override void DisposeInternal()
        {
            m_Font.Dispose();
            m_Format.Dispose();
            base.DisposeInternal();
        }
    }

    public class StubBrush : GraphicsBrushResource
    {
        public StubBrush(ColorF color)
        {
            Color = color;
        }

        public ColorF Color { get; }
    }

    public class StubStrokeStyle : GraphicsStrokeStyleResource
    {
        public StubStrokeStyle(GraphicsStrokeStyleProperties props)
        {
            Properties = props;
        }

        public GraphicsStrokeStyleProperties Properties { get; }
    }

    /// <summary>
    /// A polygon's points in surface pixels.
    /// </summary>
    public class StubShape : GraphicsShapeResource
    {
        public StubShape(GraphicsVector2[] points)
        {
            Points = points ?? new GraphicsVector2[0];
        }

        public GraphicsVector2[] Points { get; }
    }

    /// <summary>
    /// Keeps the mesh description; no vertices are built.
    /// </summary>
    public class StubVertexBuffer : GraphicsVertexBufferResource
    {
        public StubVertexBuffer(GraphicsVertexDescription v)
        {
            Description = v;
        }

        public GraphicsVertexDescription Description { get; }
    }

    /// <summary>
    /// Keeps the transform's properties; projection is the base class's.
    /// </summary>
    public class StubTransform : GraphicsTransformResource
    {
        public StubTransform(GraphicsTransformProperties props)
        {
            Properties = props;
        }

        public GraphicsTransformProperties Properties { get; }
    }

    /// <summary>
    /// No GPU effect is applied: the output is input 0 unchanged (null until it is set).
    /// </summary>
    public class StubEffect : GraphicsEffectResource
    {
        private GraphicsEffectSurface[] m_Inputs = new GraphicsEffectSurface[1];

        public StubEffect(GraphicsEffectProperties props) : base(props)
        {
        }

        public override void SetInput(int index, GraphicsEffectSurface src)
        {
            if (index >= m_Inputs.Length)
                Array.Resize(ref m_Inputs, index + 1);
            m_Inputs[index] = src;
        }

        public override GraphicsEffectSurface GetOutput()
        {
            return m_Inputs[0];
        }
    }

    /// <summary>
    /// A surface seen as an effect input; it does not own the surface.
    /// </summary>
    public class StubEffectSurface : GraphicsEffectSurface
    {
        public StubEffectSurface(GraphicsSurface s)
        {
            Surface = s;
        }

        public GraphicsSurface Surface { get; }

        public override GraphicsRectangleF GetRectangle()
        {
            GraphicsSize sz = Surface.Size;
            return new GraphicsRectangleF(0, 0, sz.Width, sz.Height);
        }
    }

    /// <summary>
    /// A text as a mesh description (a plane); it keeps the font and the text.
    /// </summary>
    public class StubTextVertex : GraphicsVertexDescription
    {
        public StubTextVertex(GraphicsTextPropertiesBase props, string text) : base(GraphicsGeometryType.Plane)
        {
            Properties = props;
            Text = text;
        }

        public GraphicsTextPropertiesBase Properties { get; }
        public string Text { get; }
    }
}
