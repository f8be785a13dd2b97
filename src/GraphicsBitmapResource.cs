/*
 * A bitmap resource carrying its pixel size and a renameable source string, with optional encoded
 * bytes that the bitmap cache writes out for previews; disposing drops those bytes before the base
 * cleanup.
 */
namespace GraphicsEngine
{
    public class GraphicsBitmapResource : GraphicsResource
    {
        protected GraphicsSize m_Size;
        public GraphicsSize Size { get { return m_Size; } }

        private string m_Source;
        public string Source { get { return m_Source; } }

        internal byte[] SourceData;

        public GraphicsBitmapResource(GraphicsSize sz, string src)
        {
            m_Size = sz;
            m_Source = src;
        }

        public void Rename(string newSource)
        {
            this.m_Source = newSource;
        }

        protected override void DisposeInternal()
        {
            SourceData = null;
            base.DisposeInternal();
        }

    }
}
