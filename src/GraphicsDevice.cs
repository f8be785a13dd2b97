/*
 * Defines the two abstract ends of rendering. A destination is told about each rendered frame and,
 * if it wants, about a finished timeline. A device is subclassed by each backend to create its
 * surfaces, bitmaps, brushes, text, shapes, effects and other resources. The device fixes its
 * frame rate at construction and starts at High quality, which subclasses can change through the
 * protected field. It also owns one bitmap cache, built around itself and registered with AddDisp.
 */
namespace GraphicsEngine
{
    public abstract class GraphicsDestination : GraphicsBase
    {
        protected GraphicsDevice m_Device;

        public GraphicsDestination(GraphicsDevice dev)
        {
            m_Device = dev;
        }

        public abstract void FrameRendered(GraphicsRenderTarget rt);

        /// <summary>
        /// Does nothing by default; subclasses override it only when they react to a completed
        /// timeline.
        /// </summary>
        public virtual void TimelineCompleted()
        {
        }
    }

    public abstract class GraphicsDevice : GraphicsBase
    {
        public const float NEAR = 0.0F;
        public const float FAR = 2.0F;
        public const float CENTER = 1.0F;

        /// <summary>
        /// One cache per device; bitmap data items request their images through it by source name.
        /// </summary>
        private GraphicsBitmapCache m_BitmapCache;
        private GraphicsRational m_FPS;
        protected GraphicsQuality m_Quality;

        public GraphicsDevice(GraphicsRational fps)
        {
            m_BitmapCache = new GraphicsBitmapCache(this);
            m_FPS = fps;
            m_Quality = GraphicsQuality.High;

            AddDisp(m_BitmapCache);
        }

        public GraphicsBitmapCache BitmapCache
        {
            get
            {
                return m_BitmapCache;
            }
        }

        public GraphicsRational FrameRate
        {
            get
            {
                return m_FPS;
            }
        }

        public GraphicsQuality Quality
        {
            get
            {
                return m_Quality;
            }
        }

        public abstract GraphicsSurface CreateSurface(GraphicsSurfaceProperties props);

        public abstract GraphicsVertexBufferResource CreateVertexBuffer(GraphicsVertexDescription v);

        public abstract GraphicsTransformResource CreateTransform(GraphicsTransformProperties props);

        public abstract GraphicsContext GetContext();

        /// <summary>
        /// The overloads build a bitmap from a file name, from a file name with its stream, from a
        /// surface, or from generator properties.
        /// </summary>
        public abstract GraphicsBitmapResource CreateBitmap(string filename);
        public abstract GraphicsBitmapResource CreateBitmap(string filename, System.IO.Stream s);

        public abstract GraphicsText CreateText(GraphicsTextProperties props);

        public abstract GraphicsBrushResource CreateBrush(GraphicsBrushProperties props);

        public abstract GraphicsSwapChain CreateSwapChain(GraphicsWindow w);

        public abstract GraphicsStrokeStyleResource CreateStrokeStyle(GraphicsStrokeStyleProperties props);
        public abstract GraphicsEffectResource CreateEffect(GraphicsEffectProperties props);

        public abstract GraphicsBitmapResource CreateBitmap(GraphicsSurface s);
        public abstract GraphicsEffectSurface CreateEffectsSurface(GraphicsSurface s);

        public abstract string[] GetFontFamilyNames();

        public abstract GraphicsFont[] GetFonts();

        public abstract GraphicsVertexDescription CreateTextVertex(GraphicsTextPropertiesBase props, string text);

        public abstract GraphicsUserInterface GetUserInterface();

        public abstract GraphicsShapeResource CreateShape(GraphicsShapeProperties props);

        public abstract GraphicsBitmapResource CreateBitmap(GraphicsBitmapGeneratorProperties props);
    }

}
