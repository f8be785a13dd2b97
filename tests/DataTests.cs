/*
 * Tests data fields on a composition loaded from DOCUMENT, which has two texts, one image and
 * DataChangeIn/Out storyboards that move Title. The constructor loads a fresh composition for each
 * test, and Dispose releases it and then the device. Tests change fields through IGraphicsData
 * between BeginUpdate and EndUpdate and drive render passes with Support.Frames. They then check
 * when a new value reaches its object, how a running clock orders the change around the
 * storyboards, and how image sources loaded by the device's bitmap cache are kept or replaced.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GraphicsEngine.Tests
{
    public class DataTests : IDisposable
    {
        /// <summary>
        /// Static, so one temp folder and one blue PNG (its file URI in Picture) serve every test
        /// in the class; Picture is built into DOCUMENT as Logo's starting source.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "ge-data-" + Guid.NewGuid().ToString("N"));
        static readonly string Picture = new Uri(Support.SavePng(Dir, "logo.png", Color.Blue)).AbsoluteUri;

        /// <summary>
        /// Address is flagged IDField, which later tests expect to leave out of the event items.
        /// The In storyboard moves Title from y 0 to 100 over 0.5, and the Out storyboard moves it
        /// back over 0.3.
        /// </summary>
        public static readonly string DOCUMENT =
            "<Composition Width=\"320\" Height=\"180\">" +
            "<Layer Name=\"Main\" Dimensions=\"320,180,0\"><Composition><Composition Width=\"320\" Height=\"180\">" +
            "<Text Name=\"Title\" Dimensions=\"200,40,0\" Text=\"Hello\" FontSize=\"20\" />" +
            "<Text Name=\"Address\" Dimensions=\"200,40,0\" Text=\"1 Street\" DataFlags=\"IDField\" />" +
            "<Image Name=\"Logo\" Dimensions=\"40,40,0\"><Bitmap><Bitmap Source=\"" + Picture + "\" /></Bitmap></Image>" +
            "</Composition></Composition></Layer>" +
            "<Storyboard Type=\"DataChangeIn\"><Animations><Animation Object=\"Title\" Property=\"Location\" Start=\"0\" Stop=\"0.5\" From=\"0,0,0\" To=\"0,100,0\" /></Animations></Storyboard>" +
            "<Storyboard Type=\"DataChangeOut\"><Animations><Animation Object=\"Title\" Property=\"Location\" Start=\"0\" Stop=\"0.3\" From=\"0,100,0\" To=\"0,0,0\" /></Animations></Storyboard>" +
            "</Composition>";

        GraphicsDevice m_Device = Support.NewDevice(10);
        GraphicsComposition m_Comp;

        public DataTests()
        {
            m_Comp = Support.Load(m_Device, DOCUMENT);
        }

        public void Dispose()
        {
            m_Comp.Dispose();
            m_Device.Dispose();
        }

        /// <summary>
        /// Looked up by name on each access, so it always reads the object in the current
        /// composition.
        /// </summary>
        TextObject Title
        {
            get { return (TextObject)m_Comp.GetAllObjects().First(o => o.Name == "Title"); }
        }

        /// <summary>
        /// Wraps a single field assignment in its own update, so the change is committed at
        /// EndUpdate.
        /// </summary>
        void Set(string name, string value)
        {
            IGraphicsData d = m_Comp.GetData();
            d.BeginUpdate();
            d.GetItem(name).Value = value;
            d.EndUpdate();
        }

        [Fact]
        public void FieldsAreTheObjectsTextsAndImages()
        {
            // Field names are "Object.Property". The expected order is the reverse of the order
            // the objects appear in DOCUMENT.
            Assert.Equal(new[] { "Logo.Source", "Address.Text", "Title.Text" }, m_Comp.GetData().GetNames());
            Assert.Equal("Hello", m_Comp.GetData().GetItem("Title.Text").Value);
            Assert.Equal(Picture, m_Comp.GetData().GetItem("Logo.Source").Value);
        }

        [Fact]
        public void ATextSetInAnUpdateShowsAfterEndUpdateAndTheNextRenderPass()
        {
            IGraphicsData d = m_Comp.GetData();
            d.BeginUpdate();
            d.GetItem("Title.Text").Value = "World";
            // Render passes while the update is still open must not apply the value.
            Support.Frames(m_Comp, 2);
            Assert.Equal("Hello", Title.Text);
            d.EndUpdate();
            // EndUpdate alone does not apply the value either; it takes the following render
            // passes.
            Assert.Equal("Hello", Title.Text);
            Support.Frames(m_Comp, 2);
            Assert.Equal("World", Title.Text);
        }

        [Fact]
        public void WithTheClockRunningTheValueChangesAfterTheInTransition()
        {
            // With the clock running, the change plays through the storyboards instead of applying
            // at once.
            m_Comp.GetClock().Running = true;
            Set("Title.Text", "World");
            Support.Frames(m_Comp, 4);
            Assert.Equal("Hello", Title.Text);
            Assert.Equal(GraphicsEventType.DataChangeIn, m_Comp.TimelineType);
            Assert.True(Title.Y > 0);
            // Each frame is checked: whenever the Out storyboard is current, the new text must
            // already be in place. The text therefore swaps between In and Out.
            for (int i = 0; i < 8; i++)
            {
                Support.Frames(m_Comp, 1);
                if (m_Comp.TimelineType == GraphicsEventType.DataChangeOut)
                    Assert.Equal("World", Title.Text);
            }
            Assert.Equal("World", Title.Text);
            Assert.Equal(GraphicsEventType.DataChangeOut, m_Comp.TimelineType);
        }

        [Fact]
        public void AnUpdateMadeWhileADataChangeInRunsWaitsForIt()
        {
            m_Comp.GetClock().Running = true;
            // The In storyboard is already running before the update, and the update must not cut
            // it short.
            m_Comp.BeginStoryboard(GraphicsEventType.DataChangeIn);
            Support.Frames(m_Comp, 2);
            Set("Title.Text", "World");
            Support.Frames(m_Comp, 2);
            Assert.Equal("Hello", Title.Text);
            Support.Frames(m_Comp, 6);
            Assert.Equal("World", Title.Text);
        }

        [Fact]
        public void AnImageFieldGivenAMissingFileKeepsTheOldSource()
        {
            ImageObject logo = (ImageObject)m_Comp.GetAllObjects().First(o => o.Name == "Logo");
            // Points Logo at a file that does not exist; the loop then polls for up to about 2 s.
            Set("Logo.Source", new Uri(Path.Combine(Dir, "missing.png")).AbsoluteUri);
            IGraphicsDataItem item = m_Comp.GetData().GetItem("Logo.Source");
            for (int i = 0; i < 100 && item.Value != Picture; i++)
            {
                Support.Frames(m_Comp, 1);
                Thread.Sleep(20);
            }
            // The failed load reverts the data item as well as leaving the bitmap's Source
            // unchanged.
            Assert.Equal(Picture, item.Value);
            Assert.Equal(Picture, ((GraphicsBitmapSource)logo.Bitmap).Source);
        }

        [Fact]
        public void AnImageFieldSetWhileTheDocumentsPictureLoadsIsAppliedWithTheText()
        {
            string lime = new Uri(Support.SavePng(Dir, "lime.png", Color.Lime)).AbsoluteUri;
            // The cache's thread waits here, so the document's own picture finishes loading after
            // the update.
            ManualResetEvent gate = new ManualResetEvent(false);
            // The callback blocks on gate, so this request holds the cache until gate.Set.
            m_Device.BitmapCache.RequestResource(new Uri(Path.Combine(Dir, "gate.png")).AbsoluteUri, (s, r) => gate.WaitOne());
            Support.Frames(m_Comp, 1);
            IGraphicsData d = m_Comp.GetData();
            d.BeginUpdate();
            d.GetItem("Logo.Source").Value = lime;
            d.GetItem("Title.Text").Value = "World";
            d.EndUpdate();
            // Releasing the cache only after EndUpdate puts the picture loads behind the committed
            // update.
            gate.Set();
            for (int i = 0; i < 100 && Title.Text != "World"; i++)
            {
                Support.Frames(m_Comp, 1);
                Thread.Sleep(20);
            }
            // Text and image are checked together: the text waits until the new picture has
            // loaded.
            Assert.Equal("World", Title.Text);
            Assert.Equal(lime, ((GraphicsBitmapSource)((ImageObject)m_Comp.GetAllObjects().First(o => o.Name == "Logo")).Bitmap).Source);
        }

        [Fact]
        public void EventItemsHaveAnInAndOutPairPerFieldButIDFields()
        {
            string[] items = m_Comp.GetEventItems().Select(e => e.ToString()).ToArray();
            // 16 items are not tied to any field, and 4 are an In and Out pair for each of
            // Title.Text and Logo.Source. Address, an IDField, adds none.
            Assert.Equal(16 + 4, items.Length);
            Assert.Equal(new[] { "None", "TransitionIn", "TransitionOut", "Generic", "Generic2" }, items.Take(5));
            Assert.Contains("DataChangeIn (Title.Text)", items);
            Assert.Contains("DataChangeOut (Logo.Source)", items);
            Assert.DoesNotContain(items, i => i.Contains("Address"));
        }
    }
}
