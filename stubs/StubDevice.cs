// Stand-in for the GPU renderer: a software device that draws with System.Drawing (GDI+).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace GraphicsEngine.Stubs
{
    /// <summary>
    /// Makes System.Drawing surfaces, bitmaps and texts, and contexts that draw on them.
    /// </summary>
    public class StubDevice : GraphicsDevice
    {
        private readonly StubUserInterface m_UserInterface = new StubUserInterface();

        public StubDevice(GraphicsRational fps) : base(fps)
        {
        }

        public override GraphicsSurface CreateSurface(GraphicsSurfaceProperties props)
        {
            return new StubSurface(props.Size);
        }

        /// <summary>
        /// A new context each call: every caller keeps its own, on its own thread.
        /// </summary>
        public override GraphicsContext GetContext()
        {
            return new StubContext();
        }

        /// <summary>
        /// Reads the file through managed file IO, so Mono's path mapping applies.
        /// </summary>
        public override GraphicsBitmapResource CreateBitmap(string filename)
        {
            return Decode(filename, File.ReadAllBytes(filename));
        }

        /// <summary>
        /// Reads the stream from its position to its end; the stream is left open.
        /// </summary>
        public override GraphicsBitmapResource CreateBitmap(string filename, Stream s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return Decode(filename, ms.ToArray());
            }
        }

        private static StubBitmap Decode(string source, byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (Image img = Image.FromStream(ms))
            {
                Bitmap b = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
                }
                return new StubBitmap(b, source) { SourceData = data };
            }
        }

        public override GraphicsBitmapResource CreateBitmap(GraphicsSurface s)
        {
            Bitmap src = ((StubSurface)s).Bitmap;
            Bitmap b = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            StubDrawing.Copy(src, b);
            return new StubBitmap(b, "surface");
        }

        public override GraphicsBitmapResource CreateBitmap(GraphicsBitmapGeneratorProperties props)
        {
            switch (props.Type)
            {
                case GraphicsBitmapGeneratorType.SolidColor:
                    Bitmap b = new Bitmap(props.Size.Width, props.Size.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(b))
                        g.Clear(ColorTranslator.FromHtml(props.Value));
                    return new StubBitmap(b, props.Value);
                default:
                    throw new NotSupportedException("Bitmap generator " + props.Type);
            }
        }

        public override GraphicsText CreateText(GraphicsTextProperties props)
        {
            return new StubText(props);
        }

        public override GraphicsBrushResource CreateBrush(GraphicsBrushProperties props)
        {
            return new StubBrush(props.Color);
        }

        public override GraphicsStrokeStyleResource CreateStrokeStyle(GraphicsStrokeStyleProperties props)
        {
            return new StubStrokeStyle(props);
        }

        public override GraphicsShapeResource CreateShape(GraphicsShapeProperties props)
        {
            return new StubShape(props.Points);
        }

        public override GraphicsVertexBufferResource CreateVertexBuffer(GraphicsVertexDescription v)
        {
            return new StubVertexBuffer(v);
        }

        public override GraphicsTransformResource CreateTransform(GraphicsTransformProperties props)
        {
            return new StubTransform(props);
        }

        public override GraphicsEffectResource CreateEffect(GraphicsEffectProperties props)
        {
            return new StubEffect(props);
        }

        public override GraphicsEffectSurface CreateEffectsSurface(GraphicsSurface s)
        {
            return new StubEffectSurface(s);
        }

        public override GraphicsVertexDescription CreateTextVertex(GraphicsTextPropertiesBase props, string text)
        {
            return new StubTextVertex(props, text);
        }

        public override GraphicsSwapChain CreateSwapChain(GraphicsWindow w)
        {
            StubWindow window = (StubWindow)w;
            StubSwapChain sc = new StubSwapChain(window);
            window.SwapChain = sc;
            return sc;
        }

        /// <summary>
        /// The same one for every call on this device.
        /// </summary>
        public override GraphicsUserInterface GetUserInterface()
        {
            return m_UserInterface;
        }

        public override string[] GetFontFamilyNames()
        {
            // libgdiplus can list a family once for each of its widths or weights.
            using (InstalledFontCollection fonts = new InstalledFontCollection())
                return fonts.Families.Select(f => f.Name).Distinct().ToArray();
        }

        public override GraphicsFont[] GetFonts()
        {
            return Array.ConvertAll(GetFontFamilyNames(), n => new GraphicsFont(n, n, GraphicsFontWeight.Regular, GraphicsFontStyle.Normal));
        }
    }
}
