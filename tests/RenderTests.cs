/*
 * Tests rendering through an instance opened from a temporary XML file that holds one red triangle
 * in a 320x180 composition. The constructor gives each test a fresh factory and instance, and
 * Dispose releases them afterwards. Frames are read back through memory destinations, a recording
 * destination, a stub window, snapshots and PNG thumbnails. Work that happens off the test thread
 * is awaited with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using GraphicsEngine.Stubs;
using Xunit;

namespace GraphicsEngine.Tests
{
    /// <summary>
    /// Records what reaches a destination, in order.
    /// </summary>
    class RecordingDestination : GraphicsDestination
    {
        /// <summary>
        /// Every access in this class locks the list itself, so counts the test thread takes while
        /// frames are still being reported see a consistent list.
        /// </summary>
        public List<string> Events = new List<string>();

        public RecordingDestination(GraphicsDevice dev) : base(dev)
        {
        }

        /// <summary>
        /// Counts exact matches of e and returns 0 when none have been recorded.
        /// </summary>
        public int Count(string e)
        {
            lock (Events)
                return Events.FindAll(x => x == e).Count;
        }

        /// <summary>
        /// Records one "frame" entry for each reported frame and ignores the render target.
        /// </summary>
        public override void FrameRendered(GraphicsRenderTarget rt)
        {
            lock (Events)
                Events.Add("frame");
        }

        public override void TimelineCompleted()
        {
            lock (Events)
                Events.Add("completed");
        }
    }

    public class RenderTests : IDisposable
    {
        /// <summary>
        /// A layer wraps a nested composition holding a red triangle with a 100x100 box at
        /// (100,40). The tests expect (150,130) to be inside the triangle and the box corner
        /// (105,45) to be outside it.
        /// </summary>
        public const string DOCUMENT =
            "<Composition Width=\"320\" Height=\"180\">" +
            "<Layer Name=\"Main\" Dimensions=\"320,180,0\"><Composition><Composition Width=\"320\" Height=\"180\">" +
            "<Triangle Name=\"Tri\" Location=\"100,40,0\" Dimensions=\"100,100,0\"><Fill><Brush Color=\"1,0,0,1\" /></Fill></Triangle>" +
            "</Composition></Composition></Layer></Composition>";

        TestFactory m_Factory = new TestFactory();
        GraphicsInstance m_Instance;

        public RenderTests()
        {
            // TempFile writes the XML to a new uniquely named file, so tests never share a
            // document file.
            m_Instance = m_Factory.OpenInstance(Support.TempFile(".xml", DOCUMENT));
        }

        public void Dispose()
        {
            // The instance is disposed before the factory that supplied its device.
            m_Instance.Dispose();
            m_Factory.Dispose();
        }

        static bool WaitFor(Func<bool> f)
        {
            // Polls up to 250 times, 20 ms apart, which is about five seconds. It then checks f
            // once more, so it returns false on timeout instead of throwing.
            for (int i = 0; i < 250 && !f(); i++)
                Thread.Sleep(20);
            return f();
        }

        [Fact]
        public void AMemoryDestinationReceivesTheTriangleWhereTheDocumentPutsIt()
        {
            GraphicsMemoryDestination mem = new GraphicsMemoryDestination(m_Factory.Device);
            m_Instance.AddDestination(mem);
            m_Instance.Invalidate();
            GraphicsData d;
            byte[] px = Support.Frame(mem, out d);

            // Pixels are BGRA, 4 bytes each, with rows Stride bytes apart. For example,
            // at(150,130) reads from 130*Stride+600, taking blue there, green at +1, red at +2 and
            // alpha at +3.
            Func<int, int, Color> at = (x, y) => Color.FromArgb(px[y * d.Stride + x * 4 + 3], px[y * d.Stride + x * 4 + 2], px[y * d.Stride + x * 4 + 1], px[y * d.Stride + x * 4]);
            Assert.Equal(new GraphicsSize(320, 180), d.Size);
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), at(150, 130));
            // All three points are fully transparent: (50,50) lies left of the triangle, (105,45)
            // is inside its box but outside the shape, and (250,130) lies right of it.
            Assert.Equal(0, at(50, 50).A);
            Assert.Equal(0, at(105, 45).A);
            Assert.Equal(0, at(250, 130).A);

            // Frames taken without waiting leave the signal set; a later Lock still waits for one.
            GraphicsMemoryDestination own = new GraphicsMemoryDestination(m_Factory.Device);
            // An 8x8 target is enough to call FrameRendered directly, without the instance's
            // renderer.
            using (GraphicsRenderTarget rt = new GraphicsRenderTarget(m_Factory.Device, new GraphicsSize(8, 8)))
            {
                own.FrameRendered(rt);
                own.FrameRendered(rt);
                Support.Frame(own, out d);
                Support.Frame(own, out d);
                // Both reported frames have been taken, so this Lock runs on another task where
                // blocking cannot hang the test.
                System.Threading.Tasks.Task<GraphicsData> next = System.Threading.Tasks.Task.Run(() => own.Lock());
                // Wait(200) returning false shows Lock is still waiting for a new frame.
                Assert.False(next.Wait(200));
                own.FrameRendered(rt);
                // The third frame released the waiting Lock, and Result blocks until it returns
                // with a pointer to the pixels.
                Assert.NotEqual(IntPtr.Zero, next.Result.Data);
            }
        }

        [Fact]
        public void SnapshotsAndThumbnailsAreMadeInANeutralViewThatIsThenRestored()
        {
            // The path has no file yet. The saved snapshot has the composition's full 320x180
            // size.
            string f = Support.TempFile(".png");
            m_Instance.SaveSnapshot(f);
            using (Bitmap b = new Bitmap(f))
                Assert.Equal(new Size(320, 180), b.Size);

            // The grid, safe areas and pan/zoom are changed here so the thumbnail can show they
            // are ignored while it is made.
            m_Instance.GridVisible = true;
            m_Instance.SafeAreasVisible = true;
            m_Instance.SetPanZoom(new GraphicsVector(10, 20, 2));
            using (Bitmap b = Support.Png(m_Instance.CreateThumbnail(new GraphicsSize(160, 90), false)))
            {
                Assert.Equal(new Size(160, 90), b.Size);
                // At half scale, (75,65) maps to (150,130), which is inside the triangle. So the
                // (10,20,2) pan/zoom was not applied.
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), b.GetPixel(75, 65));
            }
            // The view settings and the static HideEditor flag are back as they were after the
            // thumbnail.
            Assert.Equal(new GraphicsVector(10, 20, 2), m_Instance.PanZoom);
            Assert.True(m_Instance.GridVisible && m_Instance.SafeAreasVisible);
            Assert.False(GraphicsCompositionRenderBase.HideEditor);

            // A pan/zoom whose third component is 0 is not accepted, so the previous value stays.
            m_Instance.SetPanZoom(new GraphicsVector(5, 5, 0));
            Assert.Equal(new GraphicsVector(10, 20, 2), m_Instance.PanZoom);
        }

        [Fact]
        public void AThumbnailWithTheGridDiffersFromOneWithout()
        {
            byte[] grid = m_Instance.CreateThumbnail(new GraphicsSize(320, 180), true);
            byte[] plain = m_Instance.CreateThumbnail(new GraphicsSize(320, 180), false);
            using (Bitmap g = Support.Png(grid))
            using (Bitmap p = Support.Png(plain))
            {
                // Point (32,10) is far from the triangle, so only the grid drawn by the true
                // argument can make it visible.
                Assert.Equal(0, p.GetPixel(32, 10).A);
                Assert.NotEqual(0, g.GetPixel(32, 10).A);
            }
        }

        [Fact]
        public void AMaskedObjectShowsOnlyWhereItsMaskObjectIsCovered()
        {
            // Box is green and spans 300..360 by 120..180. Masked is cyan, spans 280..380 by
            // 10..170, and is masked by Box. Free is blue and names a mask object that does not
            // exist.
            const string masked =
                "<Composition Width=\"400\" Height=\"200\">" +
                "<Layer Name=\"Front\" Dimensions=\"400,200,0\"><Composition><Composition Width=\"400\" Height=\"200\">" +
                "<Triangle Name=\"Box\" Location=\"300,120,0\" Dimensions=\"60,60,0\"><Fill><Brush Color=\"0,1,0,1\" /></Fill></Triangle>" +
                "<Triangle Name=\"Masked\" Location=\"280,10,0\" Dimensions=\"100,160,0\"><Fill><Brush Color=\"0,1,1,1\" /></Fill><Mask><Mask Object=\"Box\" /></Mask></Triangle>" +
                "<Triangle Name=\"Free\" Location=\"20,20,0\" Dimensions=\"40,40,0\"><Fill><Brush Color=\"0,0,1,1\" /></Fill><Mask><Mask Object=\"Nobody\" /></Mask></Triangle>" +
                "</Composition></Composition></Layer></Composition>";
            using (GraphicsInstance i = m_Factory.OpenInstance(Support.TempFile(".xml", masked)))
            using (Bitmap b = Support.Png(i.CreateThumbnail(new GraphicsSize(400, 200), false)))
            {
                // Point (330,160) lies in both Masked and Box, so the cyan shows.
                Assert.Equal(Color.FromArgb(255, 0, 255, 255), b.GetPixel(330, 160));
                // Point (330,60) is inside Masked but above Box, so the mask hides it.
                Assert.Equal(0, b.GetPixel(330, 60).A);
                // Point (302,122) is inside Box's bounds but outside its triangle, so masking
                // follows the shape and not the box.
                Assert.Equal(0, b.GetPixel(302, 122).A);
                // Point (330,175) is below Masked's bottom at 170. The green shows there, so the
                // mask object itself still draws.
                Assert.Equal(Color.FromArgb(255, 0, 255, 0), b.GetPixel(330, 175));
                // A mask naming no object leaves Free drawn unmasked.
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), b.GetPixel(40, 50));
            }
        }

        [Fact]
        public void AWindowGetsFramesAndItsSizeChangeIsNoticed()
        {
            StubWindow w = new StubWindow { Size = new GraphicsSize(160, 90) };
            m_Instance.SetWindowDestination(w);
            int changes = 0;
            // m_WindowDestination is created by SetWindowDestination, so the handler is attached
            // only after that call.
            m_Instance.m_WindowDestination.SizeChanged += (s, e) => changes++;
            m_Instance.Invalidate();
            Assert.True(WaitFor(() => w.SwapChain.FramesPresented > 0));

            int frames = w.SwapChain.FramesPresented;
            w.Size = new GraphicsSize(320, 180);
            m_Instance.Invalidate();
            // Two more presents ensure that at least one frame rendered after the resize to
            // 320x180.
            Assert.True(WaitFor(() => w.SwapChain.FramesPresented >= frames + 2));
            // Exactly one change was counted, so the frames at the initial 160x90 size raised
            // none.
            Assert.Equal(1, changes);
            using (Bitmap b = w.SwapChain.CopyFrame())
                Assert.Equal(new Size(320, 180), b.Size);
        }

        [Fact]
        public void UpdateDocumentRecordsOneCheckpoint()
        {
            // The cast relies on the stub device handing out a StubUserInterface.
            StubUserInterface ui = (StubUserInterface)m_Factory.Device.GetUserInterface();
            int before = ui.CheckpointCount;
            GraphicsDocument d = m_Factory.OpenDocument(Support.TempFile(".xml", DOCUMENT));
            m_Instance.UpdateDocument(d);
            Assert.Equal(before + 1, ui.CheckpointCount);
            Assert.Same(d, m_Instance.Document);
        }

        [Fact]
        public void NoFrameArrivesAfterDispose()
        {
            RecordingDestination rec = new RecordingDestination(m_Factory.Device);
            m_Instance.AddDestination(rec);
            m_Instance.Invalidate();
            Assert.True(WaitFor(() => rec.Count("frame") > 0));
            m_Instance.Dispose();
            // The count is taken after Dispose returns. Any frame arriving during the next 200 ms
            // would change it.
            int frames = rec.Count("frame");
            Thread.Sleep(200);
            Assert.Equal(frames, rec.Count("frame"));
        }

        [Fact]
        public void OpenDocumentRefusesMissingAndTooShortFiles()
        {
            // TempFile without content returns a path where no file exists. The second call reads
            // a one-character file.
            Assert.Throws<GraphicsException>(() => m_Factory.OpenDocument(Support.TempFile(".xml")));
            Assert.Throws<GraphicsException>(() => m_Factory.OpenDocument(Support.TempFile(".xml", "<")));
        }
    }
}
