using System.Drawing;
using System.IO;
using GraphicsEngine.Stubs;

namespace GraphicsEngine.Tests
{
    /// <summary>
    /// The caller's part, as a program using the engine plays it: a factory handing in the
    /// stand-in device.
    /// </summary>
    class TestFactory : GraphicsFactory
    {
        public TestFactory(int fps = 50) : base(new GraphicsRational(fps, 1))
        {
        }

        public override GraphicsDevice CreateDevice()
        {
            return new StubDevice(m_FPS);
        }
    }

    static class Support
    {
        public static GraphicsDevice NewDevice(int fps = 10)
        {
            return new StubDevice(new GraphicsRational(fps, 1));
        }

        public static GraphicsComposition Load(GraphicsDevice dev, string xml)
        {
            return new GraphicsComposition(dev, new GraphicsDocumentXML(xml));
        }

        /// <summary>
        /// Frames as the renderer runs them, without its thread: the clock ticks, then the
        /// composition renders.
        /// </summary>
        public static void Frames(GraphicsComposition c, int n)
        {
            for (int i = 0; i < n; i++)
            {
                c.GetClock().Tick();
                c.RenderObjects();
            }
        }

        public static string TempFile(string ext, string content = null)
        {
            string f = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ext);
            if (content != null)
                File.WriteAllText(f, content);
            return f;
        }

        /// <summary>
        /// The pixels of the next frame a memory destination holds, as locked; d keeps its size
        /// and stride.
        /// </summary>
        public static byte[] Frame(GraphicsMemoryDestination mem, out GraphicsData d)
        {
            d = mem.Lock();
            byte[] px = new byte[d.Stride * d.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(d.Data, px, 0, px.Length);
            mem.Unlock();
            return px;
        }

        /// <summary>
        /// A surface's pixels, BGRA, Stride bytes a row.
        /// </summary>
        public static byte[] Pixels(GraphicsSurface s)
        {
            byte[] px = new byte[s.Stride * s.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(s.Lock(), px, 0, px.Length);
            s.Unlock();
            return px;
        }

        public static Bitmap Png(byte[] data)
        {
            return new Bitmap(new MemoryStream(data));
        }

        public static string SavePng(string dir, string name, Color c, int w = 4, int h = 4)
        {
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, name);
            using (Bitmap b = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(b))
                    g.Clear(c);
                b.Save(f, System.Drawing.Imaging.ImageFormat.Png);
            }
            return f;
        }
    }
}
