/*
 * Tests the property system on property objects owned by a 1920x1080 composition made for each
 * test. It covers change notification, animated versus saved values, an XML round trip for each
 * property class, resources built from values and rebuilt after a change, and document signatures,
 * saving and validation. Xml serialises a property object with no flags and returns the outer XML
 * for comparison.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace GraphicsEngine.Tests
{
    public class PropertyTests : IDisposable
    {
        GraphicsDevice m_Device = Support.NewDevice();
        GraphicsComposition m_Comp;

        public PropertyTests()
        {
            m_Comp = new GraphicsComposition(m_Device, new GraphicsSize(1920, 1080));
        }

        public void Dispose()
        {
            m_Comp.Dispose();
            m_Device.Dispose();
        }

        static string Xml(GraphicsProperties p)
        {
            return p.ToXML(new XmlDocument(), GraphicsXMLFlags.None).OuterXml;
        }

        [Fact]
        public void ARealChangeIsToldOnceAndKeepsThePreviousValue()
        {
            GraphicsBrush b = new GraphicsBrush(m_Comp);
            List<string> told = new List<string>();
            b.PropertyChanged += (s, e) => told.Add(e.Property.Name);

            // Setting the value it already holds raises nothing.
            b.Color = ColorF.White;
            Assert.Empty(told);
            b.Color = ColorF.Black;
            Assert.Equal(new[] { "Color" }, told);
            // After a real change, PreviousValue holds the value it replaced.
            Assert.Equal(ColorF.White, b.GetProperty("Color").PreviousValue);
        }

        [Fact]
        public void AnAnimatedValueLeavesTheStaticValueThatIsSaved()
        {
            GraphicsTransform t = new GraphicsTransform(m_Comp);
            GraphicsProperty p = t.GetProperty(GraphicsTransform.PAN_PROPERTY);
            // Changes only the current value: Pan reads it, but StaticValue stays zero and the
            // saved XML keeps 0,0,0.
            p.SetValue(new GraphicsVector(5, 6, 7), this, false);

            Assert.Equal(new GraphicsVector(5, 6, 7), t.Pan);
            Assert.Equal(GraphicsVector.Zero, p.StaticValue);
            Assert.Same(this, p.CurrentChangeSource);
            Assert.Contains("Pan=\"0,0,0\"", Xml(t));

            // SetAsDefault makes the current value the one that is saved.
            p.SetAsDefault();
            Assert.Contains("Pan=\"5,6,7\"", Xml(t));
        }

        [Fact]
        public void EveryPropertyClassComesBackFromItsXML()
        {
            GraphicsTransform t = new GraphicsTransform(m_Comp) { Pan = new GraphicsVector(1.5F, -2, 3), RotateZ = 90 };
            GraphicsEffect e = new GraphicsEffect(m_Comp) { Type = GraphicsEffectType.DropShadow, BlurAmount = 2.5F, Color = new ColorF(1, 0, 0, 0.5F), Offset = new GraphicsVector2(3, 4) };
            GraphicsGeometry g = new GraphicsGeometry(m_Comp) { Type = GraphicsGeometryType.Cube };
            GraphicsGradientStop s = GraphicsGradientStop.Create(0.25F, ColorF.Green);
            GraphicsMask m = new GraphicsMask(m_Comp) { Object = "Logo" };
            GraphicsBitmapSource b = new GraphicsBitmapSource(m_Comp) { Source = "file:///pictures/a.png", PositionMode = GraphicsBitmapPositionMode.Repeating };

            foreach (GraphicsProperties p in new GraphicsProperties[] { t, e, g, s, m, b })
            {
                XmlNode n = p.ToXML(new XmlDocument(), GraphicsXMLFlags.None);
                // Each object is rebuilt from its element alone; the copy must have the same type
                // and write identical XML.
                GraphicsProperties copy = GraphicsProperties.CreateFromXML(n, m_Comp);
                Assert.Equal(p.GetType(), copy.GetType());
                Assert.Equal(n.OuterXml, Xml(copy));
            }
            // An element name with no matching class gives null rather than an exception.
            Assert.Null(GraphicsProperties.CreateFromXML(new XmlDocument().CreateElement("Unknown"), m_Comp));
        }

        [Fact]
        public void ResourcesAreMadeFromTheValuesAndMadeAgainAfterAChange()
        {
            GraphicsTransform t = new GraphicsTransform(m_Comp);
            GraphicsEffect e = new GraphicsEffect(m_Comp);
            GraphicsGeometry g = new GraphicsGeometry(m_Comp) { Type = GraphicsGeometryType.Triangle };
            Assert.NotNull(t.Resource);
            // Resources exist on first read, and they carry the property values, such as the
            // effect's default depth of 0.5.
            Assert.Equal(0.5F, ((GraphicsEffectResource)e.Resource).Properties.Depth);
            Assert.NotNull(g.Resource);

            GraphicsResource first = t.Resource;
            // An unchanged object returns the same resource.
            Assert.Same(first, t.Resource);
            t.ScaleX = 2;
            // Changing a value makes a new resource and disposes the old one.
            Assert.NotSame(first, t.Resource);
            Assert.True(first.IsDisposed);

            GraphicsResource shared = t.Resource;
            shared.Shared = true;
            t.Invalidate();
            // A resource marked Shared survives Invalidate.
            Assert.False(shared.IsDisposed);
        }

        [Fact]
        public void ADocumentIsSignedByItsContentAndSavedAsIs()
        {
            GraphicsDocumentXML a = new GraphicsDocumentXML("<Composition Width=\"1280\" Height=\"720\" />");
            GraphicsDocumentXML b = new GraphicsDocumentXML("<Composition Width=\"1920\" Height=\"1080\" />");
            // Format comes from the size, here 1280x720.
            Assert.Equal(GraphicsFormat.HD720, a.Format);
            // Equal XML gives equal signatures, and a different size gives a different one.
            Assert.Equal(a.CreateSignature(), new GraphicsDocumentXML("<Composition Width=\"1280\" Height=\"720\" />").CreateSignature());
            Assert.NotEqual(a.CreateSignature(), b.CreateSignature());

            string f = Support.TempFile(".xml");
            b.Save(f);
            using (System.IO.FileStream fs = System.IO.File.OpenRead(f))
                Assert.Equal(new GraphicsSize(1920, 1080), new GraphicsDocumentXML(fs).Size);
            // A composition without a Height is rejected with a GraphicsException.
            Assert.Throws<GraphicsException>(() => new GraphicsDocumentXML("<Composition Width=\"10\" />"));
        }
    }
}
