/*
 * Describes a document by its pixel width and height, fixed at construction or set by subclasses
 * through the protected fields. Size is built from them on each read, and a helper derives Format
 * from that size.
 */
namespace GraphicsEngine
{
    public class GraphicsDocument : GraphicsBase
    {
        protected int m_Width;
        protected int m_Height;

        public int Width
        {
            get
            {
                return m_Width;
            }
        }
        public int Height
        {
            get
            {
                return m_Height;
            }
        }
        public GraphicsSize Size
        {
            get
            {
                return new GraphicsSize(m_Width, m_Height);
            }
        }
        public GraphicsFormat Format
        {
            get { return GraphicsHelper.GetFormatFromSize(this.Size); }
        }

        protected GraphicsDocument()
        {
        }

        public GraphicsDocument(int w, int h)
        {
            m_Width = w;
            m_Height = h;
        }
    }
}
