/*
 * Abstract factory that builds a device and renderer during construction and opens document files
 * into instances. Subclasses supply the device through CreateDevice, and both objects are
 * registered through AddDisp. OpenDocument chooses the document reader from the file's first two
 * bytes, and OpenInstance wraps the result with CreateInstance.
 */
using System.Runtime.InteropServices;

namespace GraphicsEngine
{
    public abstract class GraphicsFactory : GraphicsBase
    {
        private GraphicsDevice m_Device = null;
        private GraphicsRenderer m_Renderer = null;
        protected GraphicsRational m_FPS;

        public GraphicsDevice Device
        {
            get { return m_Device; }
        }
        public GraphicsRenderer Renderer
        {
            get { return m_Renderer; }
        }

        public abstract GraphicsDevice CreateDevice();

        public GraphicsFactory(GraphicsRational fps)
        {
            m_FPS = fps;

            // CreateDevice is a virtual call made from the base constructor. A subclass override
            // therefore runs before the subclass's own constructor body. Device and Renderer stay
            // null until this callback has run.
            GraphicsDispatcher.Current.Invoke(_ =>
            {
                m_Device = CreateDevice();
                AddDisp(m_Device);

                // The renderer is built from the device, so the device has to be created first.
                m_Renderer = new GraphicsRenderer(m_Device);
                AddDisp(m_Renderer);
            });
        }

        public GraphicsInstance CreateInstance(GraphicsDocument doc)
        {
            return new GraphicsInstance(this, doc);
        }

        public GraphicsInstance OpenInstance(string szFilename)
        {
            GraphicsDocument doc = OpenDocument(szFilename);
            return CreateInstance(doc);
        }

        public GraphicsDocument OpenDocument(string szFilename)
        {
            if (!System.IO.File.Exists(szFilename)) 
                throw new GraphicsException("File Not Found: " + szFilename);

            // The using block closes the stream as soon as the document constructor returns.
            using (System.IO.FileStream sm = new System.IO.FileStream(szFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                byte[] sig = new byte[2];
                // Files shorter than two bytes are rejected. Rewinding to position 0 lets the
                // chosen reader see the whole file, signature included.
                if (sm.Read(sig, 0, sig.Length) < sig.Length) throw new GraphicsException("Invalid file format.");
                sm.Position = 0;
                // The bytes 0x50 0x4B are ASCII "PK", the ZIP archive signature. ZIP documents
                // also receive the device, and any other file is parsed as XML.
                if (sig[0] == 0x50 && sig[1] == 0x4B)
                {
                    return new GraphicsDocumentZip(sm, Device);
                }
                else
                {
                    return new GraphicsDocumentXML(sm);
                }
            }

        }

    }
}
