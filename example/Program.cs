using System;
using System.IO;
using System.Threading;
using GraphicsEngine.Stubs;

namespace GraphicsEngine.Example
{
    /// <summary>
    /// The caller's part: hands the engine the stand-in device through a factory.
    /// </summary>
    class ExampleFactory : GraphicsFactory
    {
        public ExampleFactory() : base(new GraphicsRational(30, 1))
        {
        }

        public override GraphicsDevice CreateDevice()
        {
            return new StubDevice(m_FPS);
        }
    }

    /// <summary>
    /// Opens a document, sets the data fields given as name=value, plays its TransitionIn, and
    /// writes a snapshot and a zip package with a thumbnail into the output folder.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: GraphicsEngine.Example.exe <document> <output folder> [field=value ...]");
                return 2;
            }
            Directory.CreateDirectory(args[1]);
            using (ExampleFactory factory = new ExampleFactory())
            using (GraphicsInstance instance = factory.OpenInstance(args[0]))
            {
                GraphicsComposition c = instance.Composition;
                Console.WriteLine("Opened " + args[0] + " (" + c.Width + "x" + c.Height + ", " + c.LayerCount + " layers)");
                Console.WriteLine("Data fields: " + string.Join(", ", c.GetData().GetNames()));

                IGraphicsData data = c.GetData();
                data.BeginUpdate();
                for (int i = 2; i < args.Length; i++)
                {
                    int eq = args[i].IndexOf('=');
                    IGraphicsDataItem item = eq > 0 ? data.GetItem(args[i].Substring(0, eq)) : null;
                    if (item == null)
                    {
                        Console.Error.WriteLine("No data field: " + args[i]);
                        return 2;
                    }
                    item.Value = args[i].Substring(eq + 1);
                    Console.WriteLine("Set " + item.Name + " = " + item.Value);
                }
                data.EndUpdate();

                c.GetClock().Running = true;
                GraphicsTimeline t = c.BeginStoryboard(GraphicsEventType.TransitionIn);
                for (int wait = 0; wait < 500 && (c.QueuedTimelines > 0 || !t.StoppedOrHolding); wait++)
                    Thread.Sleep(20);
                Console.WriteLine("Played TransitionIn");

                foreach (GraphicsObject o in c.GetAllObjects())
                {
                    ImageObject img = o as ImageObject;
                    if (img != null && !((GraphicsBitmapSource)img.Bitmap).WaitForImage(5000))
                        Console.Error.WriteLine("Image not loaded: " + ((GraphicsBitmapSource)img.Bitmap).Source);
                }
                Thread.Sleep(200);

                string snapshot = Path.Combine(args[1], "snapshot.png");
                instance.SaveSnapshot(snapshot);
                Console.WriteLine("Wrote " + snapshot);

                string package = Path.Combine(args[1], "document.zip");
                GraphicsDocumentZip zip = c.ToZip(true);
                zip.Thumbnail = instance.CreateThumbnail(new GraphicsSize(320, 180), false);
                zip.Save(package);
                Console.WriteLine("Wrote " + package);
            }
            return 0;
        }
    }
}
