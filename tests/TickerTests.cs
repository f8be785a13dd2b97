/*
 * Tests a ticker named News, sized 200x120 with speed 10 and font size 20, placed in the first
 * layer of a fresh 320x180 document on a 10 fps device. Support.Frames drives the frames by hand,
 * ticking the clock and then rendering, so each call advances exactly one step. The ticker's own
 * Composition holds the text objects it generates, and the tests inspect those objects. Set
 * changes the text through the composition's data interface, between BeginUpdate and EndUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GraphicsEngine.Tests
{
    public class TickerTests : IDisposable
    {
        GraphicsDevice m_Device = Support.NewDevice();
        GraphicsComposition m_Comp;
        TickerObject m_Ticker;

        public TickerTests()
        {
            m_Comp = new GraphicsComposition(m_Device, new GraphicsDocument(320, 180));
            // The cast assumes that a new document's first object is a layer.
            LayerObject layer = (LayerObject)m_Comp.Objects[0];
            m_Ticker = new TickerObject(layer.Composition) { Name = "News", Dimensions = new GraphicsVector(200, 120, 0), Speed = 10, FontSize = 20 };
            layer.Composition.Add(m_Ticker, false);
            m_Comp.GetClock().Running = true;
        }

        public void Dispose()
        {
            m_Comp.Dispose();
            m_Device.Dispose();
        }

        /// <summary>
        /// The cast throws if any generated object is not a TextObject.
        /// </summary>
        string[] Texts()
        {
            return m_Ticker.Composition.Objects.Select(o => ((TextObject)o).Text).ToArray();
        }

        void Set(string value)
        {
            IGraphicsData d = m_Comp.GetData();
            d.BeginUpdate();
            // The item name joins the object name and the property.
            d.GetItem("News.Text").Value = value;
            d.EndUpdate();
        }

        [Fact]
        public void ALeftTickerMovesBySpeedAndComesBackFromTheRightEdge()
        {
            m_Ticker.Text = "Hi";
            Support.Frames(m_Comp, 2);
            GraphicsObject o = m_Ticker.Composition.Objects.Single();
            // 190 is the ticker's right edge at 200, less one Speed step of 10.
            Assert.Equal(190, o.X);
            Assert.InRange(o.Width, 5, 60);
            List<float> xs = new List<float>();
            for (int i = 0; i < 30; i++)
            {
                Support.Frames(m_Comp, 1);
                // NaN marks frames where the ticker holds no object or more than one.
                xs.Add(m_Ticker.Composition.Objects.Length == 1 ? m_Ticker.Composition.Objects[0].X : float.NaN);
            }
            // back is the first frame where the text starts again at 190, and it must come after
            // more than 15 frames.
            int back = xs.IndexOf(190);
            Assert.True(back > 15, string.Join(",", xs));
            for (int i = 1; i < back - 1; i++)
                Assert.Equal(xs[i - 1] - 10, xs[i]);
            // The frame just before the text comes back has no single object.
            Assert.True(float.IsNaN(xs[back - 1]));
        }

        [Fact]
        public void AVerticalTickerMakesAnObjectALine()
        {
            m_Ticker.Direction = GraphicsTickerDirection.Top;
            m_Ticker.Text = "One\r\n\r\nTwo";
            Support.Frames(m_Comp, 6);
            // Each line becomes its own object, and the empty line between One and Two becomes a
            // single space.
            Assert.Equal(new[] { "One", " ", "Two" }, Texts());
            Assert.Equal(200, m_Ticker.Composition.Objects[0].Width);
        }

        [Fact]
        public void ABottomTickerMirrorsATopTicker()
        {
            string text = string.Join("\r\n", Enumerable.Range(1, 12));
            GraphicsCompositionLayer layer = ((LayerObject)m_Comp.Objects[0]).Composition;
            TickerObject down = new TickerObject(layer) { Name = "Down", Dimensions = new GraphicsVector(200, 120, 0), Speed = 10, FontSize = 20, Direction = GraphicsTickerDirection.Bottom };
            layer.Add(down, false);
            down.Text = text;
            m_Ticker.Direction = GraphicsTickerDirection.Top;
            m_Ticker.Text = text;
            for (int i = 0; i < 30; i++)
            {
                Support.Frames(m_Comp, 1);
                // Each bottom object's Y mirrors the top one's lower edge. For example, a top
                // object at Y 0 with height 20 puts the bottom one at 100.
                Assert.Equal(m_Ticker.Composition.Objects.Select(o => 120 - o.Y - o.Height), down.Composition.Objects.Select(o => o.Y));
            }
        }

        [Fact]
        public void ALongHorizontalTextIsSplitAtSpaces()
        {
            m_Ticker.Dimensions = new GraphicsVector(4000, 40, 0);
            string[] words = Enumerable.Repeat("word", 30).ToArray();
            m_Ticker.Text = string.Join(" ", words);
            Support.Frames(m_Comp, 4);
            // Thirty words are split into pieces of 20 and 10 words. The second piece keeps the
            // separating space at its front.
            Assert.Equal(new[] { string.Join(" ", words.Take(20)), " " + string.Join(" ", words.Take(10)) }, Texts());
        }

        [Fact]
        public void AddModeAppendsOnlyWhileTheClockRuns()
        {
            m_Ticker.Type = GraphicsTickerType.Add;
            // Restart clears earlier items, and stopping the clock means "First" arrives while it
            // is not running.
            m_Comp.GetClock().Restart();
            m_Comp.GetClock().Running = false;
            Set("First");
            Support.Frames(m_Comp, 3);
            m_Comp.GetClock().Running = true;
            Set("Second");
            Support.Frames(m_Comp, 6);
            // Only "Second" was appended, with a trailing space, even though "First" had three
            // frames of its own.
            Assert.Equal(new[] { "Second " }, Texts());
        }

        [Fact]
        public void ALayerTemplateExposesItsChildrensFields()
        {
            LayerObject template = new LayerObject(m_Ticker.Composition) { Dimensions = new GraphicsVector(200, 40, 0) };
            template.Composition.Add(new TextObject(template.Composition) { Name = "Line", Text = "Headline" }, true);
            m_Ticker.Template = template;
            Assert.Contains("News.Line.Text", m_Comp.GetData().GetNames());
            // The template's child is exposed under the ticker name, then the child name, then the
            // property, with the template's value.
            Assert.Equal("Headline", m_Comp.GetData().GetItem("News.Line.Text").Value);
        }

        [Fact]
        public void ARestartInReplaceModeRebuildsFromTheTemplate()
        {
            m_Ticker.Text = "Hi";
            Support.Frames(m_Comp, 6);
            GraphicsObject first = m_Ticker.Composition.Objects.Single();
            m_Comp.GetClock().Restart();
            // Restart empties the ticker's composition at once and disposes what it held, before
            // any frame runs.
            Assert.Empty(m_Ticker.Composition.Objects);
            Assert.True(first.IsDisposed);
            Support.Frames(m_Comp, 2);
            // After the rebuild, the text enters at 190 again, just as on a fresh start.
            Assert.Equal(190, m_Ticker.Composition.Objects.Single().X);
        }

        [Fact]
        public void ATickerComesBackFromTheDocument()
        {
            m_Ticker.Text = "Breaking";
            m_Ticker.Direction = GraphicsTickerDirection.Right;
            string xml = m_Comp.ToDocument().ToXML();
            GraphicsComposition again = Support.Load(m_Device, xml);
            // Index 0 is the layer, so index 1 is the reloaded ticker. Its Text came back as a
            // TextObject template.
            TickerObject t = (TickerObject)again.GetAllObjects()[1];
            Assert.Equal("Breaking", ((TextObject)t.Template).Text);
            Assert.Equal(GraphicsTickerDirection.Right, t.Direction);
            // Saving the reloaded composition gives the same XML, so the round trip loses nothing.
            Assert.Equal(xml, again.ToDocument().ToXML());

            using (TestFactory f = new TestFactory())
            using (GraphicsInstance i = f.OpenInstance(Support.TempFile(".xml", xml)))
            {
                GraphicsMemoryDestination mem = new GraphicsMemoryDestination(f.Device);
                i.AddDestination(mem);
                i.Composition.GetClock().Running = true;
                byte[] shown = Frame(mem);
                // Up to 50 more frames are taken until one has a non-zero byte, since early frames
                // may be blank.
                for (int n = 0; n < 50 && shown.All(b => b == 0); n++)
                    shown = Frame(mem);
                Assert.Contains(shown, b => b != 0);
                // The next frame differs from the shown one, which shows the ticker is moving.
                Assert.NotEqual(shown, Frame(mem));
            }
        }

        static byte[] Frame(GraphicsMemoryDestination mem)
        {
            // Only the pixels are needed here, so the size and stride are discarded.
            GraphicsData d;
            return Support.Frame(mem, out d);
        }
    }
}
