/*
 * Tests bitmap loading through the device's bitmap cache. Each test gets its own temp folder,
 * device and 320x180 composition. Show makes a bitmap source, checks that it starts with no
 * resource and waits up to 5 s for the image. Each source it makes goes into m_Shown and is
 * disposed before the composition and device. The tests cover frame sequences, in-memory
 * resources, shared cache entries and their reference counts, a cache hit racing the last return,
 * zipped packages and font list surfaces.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GraphicsEngine.Tests
{
    public class ImageTests : IDisposable
    {
        string m_Dir = Path.Combine(Path.GetTempPath(), "ge-img-" + Guid.NewGuid().ToString("N"));
        GraphicsDevice m_Device = Support.NewDevice();
        GraphicsComposition m_Comp;
        System.Collections.Generic.List<GraphicsBitmapSource> m_Shown = new System.Collections.Generic.List<GraphicsBitmapSource>();

        public ImageTests()
        {
            m_Comp = new GraphicsComposition(m_Device, new GraphicsSize(320, 180));
        }

        public void Dispose()
        {
            // Sources go first, because each one holds a cache entry on the device disposed last.
            m_Shown.ForEach(b => b.Dispose());
            m_Comp.Dispose();
            m_Device.Dispose();
        }

        GraphicsBitmapSource Show(string source)
        {
            GraphicsBitmapSource b = new GraphicsBitmapSource(m_Comp) { Source = source };
            m_Shown.Add(b);
            Assert.Null(b.Resource);
            Assert.True(b.WaitForImage(5000));
            return b;
        }

        string Frame(GraphicsBitmapSource b)
        {
            // Turns backslashes into slashes so Path.GetFileName finds the file name whichever
            // separator Source holds.
            return Path.GetFileName(((GraphicsBitmapResource)b.Resource).Source.Replace('\\', '/'));
        }

        [Fact]
        public void ASequenceIsLoadedFrameByFrameAndPositionPicksTheFrame()
        {
            Support.SavePng(m_Dir, "clip0001.png", Color.Red);
            Support.SavePng(m_Dir, "clip0002.png", Color.Green);
            Support.SavePng(m_Dir, "clip0003.png", Color.Blue);
            // There is no clip0004, so the sequence stops at clip0003 and FrameCount is 3;
            // clip0005 is not part of it.
            Support.SavePng(m_Dir, "clip0005.png", Color.Blue);
            GraphicsBitmapSource b = Show(new Uri(Path.Combine(m_Dir, "clip0001.png")).AbsoluteUri);
            Assert.Equal(3, b.FrameCount);
            // With 3 frames, 0.5 picks the middle one.
            b.Position = 0.5F;
            Assert.Equal("clip0002.png", Frame(b));

            b.PositionMode = GraphicsBitmapPositionMode.Repeating;
            // In Repeating mode, 0.6 still gives the third frame but 0.7 wraps back to the first.
            b.Position = 0.6F;
            Assert.Equal("clip0003.png", Frame(b));
            b.Position = 0.7F;
            Assert.Equal("clip0001.png", Frame(b));
        }

        [Fact]
        public void AResourceSourceLoadsFromItsStream()
        {
            string f = Support.SavePng(m_Dir, "logo.png", Color.Red, 7, 5);
            // Registered under the name "logo" and loaded through "resource:logo"; the 7x5 size
            // proves the stream was read.
            m_Device.BitmapCache.AddResource("logo", new MemoryStream(File.ReadAllBytes(f)));
            GraphicsBitmapSource b = Show("resource:logo");
            Assert.Equal(new GraphicsSize(7, 5), b.NativeSize);
            // A resource-scheme source is not listed among the URLs in use.
            Assert.DoesNotContain("resource:logo", m_Device.BitmapCache.GetURLsInUse());
        }

        [Fact]
        public void ElementsShowingOneFileShareOneEntryUntilBothReturnIt()
        {
            string f = Support.SavePng(m_Dir, "shared.png", Color.Red);
            string url = new Uri(f).AbsoluteUri;
            GraphicsBitmapSource a = Show(url);
            GraphicsBitmapSource b = Show(url);
            // Two sources with the same URL share one resource object and one cache entry.
            Assert.Same(a.Resource, b.Resource);
            Assert.Equal(new[] { url }, m_Device.BitmapCache.GetURLsInUse());

            string preview = m_Device.BitmapCache.GetPreviewFilename(url);
            // The preview file is a byte-for-byte copy of the source file.
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(preview));

            GraphicsResource r = a.Resource;
            a.Dispose();
            // The entry stays while one source still holds it. The second Dispose removes it and
            // disposes the resource.
            Assert.Single(m_Device.BitmapCache.GetURLsInUse());
            b.Dispose();
            Assert.Empty(m_Device.BitmapCache.GetURLsInUse());
            Assert.True(r.IsDisposed);
        }

        class OnLog : IGraphicsLogWriter
        {
            /// <summary>
            /// Every log message goes to Do, which tests use as a hook at a known point inside the
            /// cache.
            /// </summary>
            public Action<string> Do;
            public void Write(GraphicsLoggingSeverity s, string message)
            {
                Do(message);
            }
        }

        /// <summary>
        /// Asks the cache directly and waits up to 5 s for the callback; the frames array it
        /// receives is returned.
        /// </summary>
        GraphicsBitmapResource[] Request(string url)
        {
            GraphicsBitmapResource[] got = null;
            ManualResetEvent done = new ManualResetEvent(false);
            m_Device.BitmapCache.RequestResource(url, (s, r) => { got = r; done.Set(); });
            Assert.True(done.WaitOne(5000));
            return got;
        }

        [Fact]
        public void ACacheHitWhileTheLastReferenceIsReturnedKeepsTheFrames()
        {
            string url = new Uri(Support.SavePng(m_Dir, "hit.png", Color.Red)).AbsoluteUri;
            GraphicsBitmapResource[] first = Request(url);
            GraphicsBitmapResource[] second;
            // The first holder returns its frames just as the cache finds them for a second request.
            GraphicsLogging.Writer = new OnLog { Do = m => { if (m == "BitmapCache.Existing: " + url) m_Device.BitmapCache.ReturnResources(first); } };
            try
            {
                second = Request(url);
            }
            finally
            {
                GraphicsLogging.Writer = null;
            }
            // The hit still hands back the same, undisposed array, and the cache keeps it under
            // the URL.
            Assert.Same(first, second);
            Assert.False(second[0].IsDisposed);
            Assert.Same(second, m_Device.BitmapCache.GetResources(url));
        }

        [Fact]
        public void APackageKeepsItsPicturesAndThumbnail()
        {
            string picture = new Uri(Support.SavePng(m_Dir, "pic.png", Color.Red, 40, 40)).AbsoluteUri;
            string doc = "<Composition Width=\"320\" Height=\"180\"><Layer Name=\"Main\" Dimensions=\"320,180,0\"><Composition><Composition Width=\"320\" Height=\"180\">" +
                "<Image Name=\"Pic\" Dimensions=\"40,40,0\"><Bitmap><Bitmap Source=\"" + picture + "\" /></Bitmap></Image>" +
                "</Composition></Composition></Layer></Composition>";
            string zip = Path.Combine(m_Dir, "doc.zip");
            using (TestFactory f = new TestFactory())
            {
                using (GraphicsInstance i = f.OpenInstance(Support.TempFile(".xml", doc)))
                {
                    // Index 0 is the layer, so index 1 is the Pic image.
                    ImageObject img = (ImageObject)i.Composition.GetAllObjects()[1];
                    Assert.True(((GraphicsBitmapSource)img.Bitmap).WaitForImage(5000));
                    GraphicsDocumentZip z = i.Composition.ToZip(true);
                    z.Thumbnail = i.CreateThumbnail(new GraphicsSize(32, 18), false);
                    z.Save(zip);
                }

                GraphicsDocumentZip opened = (GraphicsDocumentZip)f.OpenDocument(zip);
                // The package holds exactly one cached picture, named after the original file.
                string name = opened.GetCacheFilenames().Single();
                Assert.EndsWith("\\pic.png", name);
                // Opening the package rewrites the image's Source to that cached name, and the
                // cache has the 40x40 picture under it.
                Assert.Contains("Source=\"" + name + "\"", opened.ToXML());
                Assert.Equal(new GraphicsSize(40, 40), f.Device.BitmapCache.GetResources(name)[0].Size);
                // The thumbnail is read straight from the zip file without opening the document.
                using (Bitmap t = Support.Png(GraphicsDocumentZip.GetThumbnail(zip)))
                    Assert.Equal(new Size(32, 18), t.Size);

                using (GraphicsInstance again = f.CreateInstance(opened))
                {
                    ImageObject img = (ImageObject)again.Composition.GetAllObjects()[1];
                    Assert.True(((GraphicsBitmapSource)img.Bitmap).WaitForImage(5000));
                    Thread.Sleep(100);
                    using (Bitmap shot = Support.Png(again.CreateThumbnail(new GraphicsSize(320, 180), false)))
                        Assert.Equal(Color.FromArgb(255, 255, 0, 0), shot.GetPixel(20, 20));
                }
                // Once that instance is disposed, the cache has no entry left for the packaged
                // picture's name.
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => f.Device.BitmapCache.GetResources(name));
            }
        }

        [Fact]
        public void TheFontListShowsEachFamilyDarkOnLightAndLightOnDark()
        {
            using (GraphicsFontFamilyList l = new GraphicsFontFamilyList(Support.NewDevice(), new GraphicsSize(200, 30)))
            {
                Assert.True(l.Count > 0);
                l.EnsureRender();
                GraphicsSurface first = l.GetSurface(0);
                // The first entry is drawn plainly and the last one inverted.
                GraphicsSurface inverted = l.GetSurfaceInverted(l.Count - 1);
                Assert.Equal(new GraphicsSize(200, 30), first.Size);
                // A light corner with some dark pixels is dark text on light; the inverted surface
                // is the other way round.
                Assert.False(Dark(first, 0, 0));
                Assert.Contains(Pixels(first), p => p < 100);
                Assert.True(Dark(inverted, 0, 0));
                Assert.Contains(Pixels(inverted), p => p > 155);
            }
        }

        static byte[] Pixels(GraphicsSurface s)
        {
            // Keeps the second byte of each 4-byte pixel, one value per pixel.
            return Support.Pixels(s).Where((b, i) => i % 4 == 1).ToArray();
        }

        static bool Dark(GraphicsSurface s, int x, int y)
        {
            // Indexes row by row as y * width + x, which holds only when rows carry no padding.
            return Pixels(s)[y * s.Size.Width + x] < 100;
        }
    }
}
