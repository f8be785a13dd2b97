namespace GraphicsEngine
{
    /// <summary>
    /// Shows the current frame of its bitmap source, stretched to the object's box. The source is
    /// the data field "&lt;object&gt;.Source".
    /// </summary>
    [GraphicsXMLAttribute("Image", true)]
    public class ImageObject : GraphicsObject
    {
        public const string BITMAP_PROPERTY = "Bitmap";
        public const string SOURCE_FIELD = "Source";

        private GraphicsDataBitmap m_DataBitmap;
        private string m_Source;

        public ImageObject(GraphicsCompositionBase c) : base(c)
        {
            AddProperty(BITMAP_PROPERTY, new GraphicsBitmapSource(c));
            m_DataBitmap = new GraphicsDataBitmap(m_Data, GetProperty(BITMAP_PROPERTY), SOURCE_FIELD, this);
        }

        public GraphicsBitmap Bitmap
        {
            get { return (GraphicsBitmap)GetProperty(BITMAP_PROPERTY).Value; }
        }

        protected override void OnProcessData(IGraphicsDataItem[] items)
        {
            m_DataBitmap.ProcessPending(items);
        }

        /// <summary>
        /// The data item follows the bitmap's source when that changes, not when its picture
        /// finishes loading, which would undo a new value still loading for the item.
        /// </summary>
        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            string source = (e.Property.StaticValue as GraphicsBitmapSource)?.Source;
            if (e.Property.Name == BITMAP_PROPERTY && source != m_Source)
            {
                m_Source = source;
                m_DataBitmap.Update();
            }
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// While the picture is still loading, the surface stays clear; the loaded picture
        /// invalidates the object again.
        /// </summary>
        protected override void OnRender(GraphicsContext ctx)
        {
            if (Surface == null)
                return;
            GraphicsBitmapResource r = (GraphicsBitmapResource)Bitmap.Resource;
            ctx.Clear(Surface, ColorF.Transparent);
            ctx.BeginRender(Surface);
            if (r != null)
                ctx.DrawBitmap(r, new GraphicsRectangleF(0, 0, Width, Height));
            ctx.EndRender();
        }
    }
}
