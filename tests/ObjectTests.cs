/*
 * Tests composition structure and rendering. DOCUMENT is a 1280x720 composition with one layer,
 * Main, that holds a red triangle, Tri, and a text, Title, masked by Tri. Most tests load it on
 * the device built for the test, which Dispose releases. They cover the XML round trip, adding and
 * removing layers, resizing, renaming mask references, the task queue, the clock, invalidation,
 * and pixels rendered after a change made on another thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GraphicsEngine.Stubs;
using Xunit;

namespace GraphicsEngine.Tests
{
    public class ObjectTests : IDisposable
    {
        public const string DOCUMENT =
            "<Composition Width=\"1280\" Height=\"720\">" +
            "<Layer Name=\"Main\" Dimensions=\"1280,720,0\"><Composition><Composition Width=\"1280\" Height=\"720\">" +
            "<Triangle Name=\"Tri\" Location=\"100,100,0\" Dimensions=\"200,100,0\"><Fill><Brush Color=\"1,0,0,1\" /></Fill></Triangle>" +
            "<Text Name=\"Title\" Location=\"0,500,0\" Dimensions=\"800,100,0\" Text=\"Hello\"><Mask><Mask Object=\"Tri\" /></Mask></Text>" +
            "</Composition></Composition></Layer></Composition>";

        GraphicsDevice m_Device = Support.NewDevice();

        public void Dispose()
        {
            m_Device.Dispose();
        }

        [Fact]
        public void ADocumentLoadsWithItsLayersAndComesBackTheSame()
        {
            GraphicsComposition c = Support.Load(m_Device, DOCUMENT);
            Assert.Equal(1, c.LayerCount);
            // GetAllObjects lists the layer first and then its objects in document order, so later
            // tests take index 1 as Tri and index 2 as Title.
            Assert.Equal(new[] { "Main", "Tri", "Title" }, c.GetAllObjects().Select(o => o.Name));
            TriangleObject tri = (TriangleObject)c.GetAllObjects()[1];
            Assert.Equal(new ColorF(1, 0, 0, 1), tri.Fill.Color);
            Assert.Equal(200, tri.Width);

            string xml = c.ToDocument().ToXML();
            // XML that is saved, loaded again and saved again comes back character for character.
            Assert.Equal(xml, Support.Load(m_Device, xml).ToDocument().ToXML());
        }

        [Fact]
        public void LayersAreAddedAndRemoved()
        {
            GraphicsComposition c = new GraphicsComposition(m_Device, new GraphicsDocument(1280, 720));
            StubUserInterface ui = (StubUserInterface)m_Device.GetUserInterface();
            // Read before the changes, so only the refreshes caused here are counted.
            int refreshes = ui.EndObjectsUpdatingCount;
            Assert.Equal(1, c.LayerCount);

            LayerObject l = c.AddLayer();
            Assert.Equal(2, c.LayerCount);
            // A new layer takes the composition's size for its dimensions and for its own
            // composition.
            Assert.Equal(new GraphicsVector(1280, 720, 0), l.Dimensions);
            Assert.Equal(new GraphicsSize(1280, 720), l.Composition.Size);

            c.RemoveLayer(l);
            Assert.Equal(1, c.LayerCount);
            Assert.True(l.IsDisposed);
            // Adding and then removing the layer end one objects update each, hence + 2.
            Assert.Equal(refreshes + 2, ui.EndObjectsUpdatingCount);
        }

        [Fact]
        public void ResizeScalesObjectsByTheHeightRatio()
        {
            GraphicsComposition c = Support.Load(m_Device, DOCUMENT);
            // Height goes from 720 to 1080, a factor of 1.5: location 100,100 becomes 150,150 and
            // dimensions 200x100 become 300x150.
            c.Resize(new GraphicsSize(1920, 1080));
            GraphicsObject tri = c.GetAllObjects()[1];
            Assert.Equal(new GraphicsVector(150, 150, 0), tri.Location);
            Assert.Equal(new GraphicsVector(300, 150, 0), tri.Dimensions);
            Assert.Equal(new GraphicsSize(1920, 1080), ((LayerObject)c.Objects[0]).Composition.Size);
        }

        [Fact]
        public void RenamingRepointsMasksAndRemovingUnlinksThem()
        {
            GraphicsComposition c = Support.Load(m_Device, DOCUMENT);
            GraphicsObject[] all = c.GetAllObjects();
            // Only the mask reference in Title changes here; Tri keeps its name.
            c.UpdateReferences("Tri", "Shape");
            Assert.Equal("Shape", all[2].Mask.Object);

            // The object is renamed to match, so the removal below finds and clears the mask that
            // names it.
            all[1].Name = "Shape";
            ((LayerObject)all[0]).Composition.Remove(all[1], false, false);
            Assert.Equal("", all[2].Mask.Object);
            Assert.True(all[1].IsDisposed);
        }

        [Fact]
        public void ATaskRunsAtTheNextRenderPass()
        {
            GraphicsComposition c = Support.Load(m_Device, DOCUMENT);
            bool ran = false;
            GraphicsDelegateTask t = new GraphicsDelegateTask(() => ran = true);
            c.AddTask(t);
            Assert.False(ran);
            // The task does not run when added, only during the next render pass.
            // WaitForComplete(0) then returns at once.
            c.RenderObjects();
            Assert.True(t.WaitForComplete(0));
            Assert.True(ran);
        }

        [Fact]
        public void TheClockTicksOnlyWhileItsCallerRunsIt()
        {
            GraphicsClock clock = Support.Load(m_Device, DOCUMENT).GetClock();
            int ticks = 0, changes = 0, restarts = 0;
            clock.FrameTick += (s, e) => ticks++;
            clock.RunningChanged += (s, e) => changes++;
            clock.ClockRestart += (s, e) => restarts++;

            // Tick while stopped raises nothing. The second Running = true is no change, and one
            // Tick while running raises one FrameTick, so each counter ends at 1.
            clock.Tick();
            clock.Running = true;
            clock.Running = true;
            clock.Tick();
            clock.Restart();
            Assert.Equal(new[] { 1, 1, 1 }, new[] { ticks, changes, restarts });
        }

        [Fact]
        public void AnInvalidatedObjectRendersIntoItsSurface()
        {
            GraphicsComposition c = Support.Load(m_Device, DOCUMENT);
            c.RenderObjects();
            GraphicsObject tri = c.GetAllObjects()[1];
            Assert.Equal(InvalidatedType.None, tri.Invalidated);
            Assert.Equal(InvalidatedType.None, c.Objects[0].Invalidated);
            // After a render pass nothing is invalidated, and the triangle's surface has its
            // 200x100 dimensions.
            Assert.Equal(new GraphicsSize(200, 100), tri.Surface.Size);

            tri.X = 120;
            // Moving leaves the triangle's own surface valid and marks only its layer for a
            // render.
            Assert.Equal(InvalidatedType.None, tri.Invalidated);
            Assert.Equal(InvalidatedType.Render, c.Objects[0].Invalidated);
            ((TriangleObject)tri).Fill.Color = ColorF.White;
            // A fill change alters the triangle's own pixels, so it is invalidated itself.
            Assert.Equal(InvalidatedType.Render, tri.Invalidated);
        }

        [Fact]
        public void AStrokedTriangleKeepsItsWholeStrokeOnItsSurface()
        {
            GraphicsComposition c = Support.Load(m_Device, DOCUMENT);
            TriangleObject tri = (TriangleObject)c.GetAllObjects()[1];
            tri.StrokeThickness = 10;
            c.RenderObjects();
            GraphicsSurface s = tri.Surface;
            // Reads the pixel at x 100, y 92, near the bottom edge of the 200x100 surface, at 92 *
            // Stride + 100 * 4 bytes. It expects opaque black there, drawn on the surface and not
            // cut off.
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, Support.Pixels(s).Skip(92 * s.Stride + 100 * 4).Take(4));
        }

        [Fact]
        public void AnObjectChangedFromAnotherThreadWhileItsLayerComposesIsInTheNextFrame()
        {
            GraphicsComposition c = Support.Load(m_Device, DOCUMENT);
            c.RenderObjects();
            GraphicsCompositionLayer layer = ((LayerObject)c.Objects[0]).Composition;
            TriangleObject tri = (TriangleObject)c.GetAllObjects()[1];
            using (GraphicsRenderTarget rt = layer.CreateRenderTarget(GraphicsPixelFormat.BGRA))
            {
                layer.BeginCompose(rt);
                // Wait() makes the change finish after BeginCompose and before ComposeObjects.
                Task.Run(() => tri.Fill.Color = new ColorF(0, 0, 1, 1)).Wait();
                layer.ComposeObjects();
                layer.EndCompose();
            }

            c.RenderObjects();
            GraphicsSurface s = c.Objects[0].Surface;
            // After the next pass the layer pixel at (200,190), inside Tri's 100..300 by 100..200
            // box, holds the new colour and not the document's red.
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Support.Pixels(s).Skip(190 * s.Stride + 200 * 4).Take(4));
        }
    }
}
