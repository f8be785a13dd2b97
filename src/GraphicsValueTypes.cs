/*
 * Plain value types and settings holders that objects pass to the rendering context and device:
 * vectors, pixel sizes, rectangles, boxes, colours, frame-rate fractions, locked pixel buffers and
 * property bags for surfaces, transforms, shapes, text, brushes and meshes. The structs with
 * equality compare every component exactly and build their hash by XOR of shifted components. The
 * property classes hold their settings as public fields or properties and do no checking of their
 * own.
 */
using System;

namespace GraphicsEngine
{
    /// <summary>
    /// A point, size or pan/zoom in three components; animated component by component.
    /// </summary>
    [VectorAnimator]
    public struct GraphicsVector
    {
        /// <summary>
        /// Public mutable fields on a struct: a vector read from a property is a copy, so changing
        /// its X changes only that copy, not the value it was read from.
        /// </summary>
        public float X;
        public float Y;
        public float Z;

        public GraphicsVector(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static GraphicsVector Zero
        {
            get { return new GraphicsVector(0, 0, 0); }
        }

        /// <summary>
        /// Compares exact float values with no tolerance, and Equals goes through this operator; a
        /// vector with a NaN component is therefore not equal even to itself, because NaN == NaN is
        /// false.
        /// </summary>
        public static bool operator ==(GraphicsVector a, GraphicsVector b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(GraphicsVector a, GraphicsVector b)
        {
            return !(a == b);
        }

        public override bool Equals(object o)
        {
            return o is GraphicsVector && this == (GraphicsVector)o;
        }

        public override int GetHashCode()
        {
            // Shifting Y by 1 and Z by 2 before the XOR keeps vectors whose components are the
            // same numbers in another order from all sharing one hash.
            return X.GetHashCode() ^ (Y.GetHashCode() << 1) ^ (Z.GetHashCode() << 2);
        }
    }

    /// <summary>
    /// Two components, used as the points of a polygon in GraphicsShapeProperties; it defines no ==
    /// operator, so only the default ValueType.Equals compares two of them.
    /// </summary>
    [Vector2Animator]
    public struct GraphicsVector2
    {
        public float X;
        public float Y;

        public GraphicsVector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static GraphicsVector2 Zero
        {
            get { return new GraphicsVector2(0, 0); }
        }
    }

    /// <summary>
    /// A size in whole pixels; Empty is 0 by 0.
    /// </summary>
    public struct GraphicsSize
    {
        /// <summary>
        /// Read only through getters, so a size can be changed only by making a new one.
        /// </summary>
        private int m_Width;
        private int m_Height;

        public GraphicsSize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
        }

        public int Width { get { return m_Width; } }
        public int Height { get { return m_Height; } }

        public static GraphicsSize Empty
        {
            get { return new GraphicsSize(0, 0); }
        }

        public static bool operator ==(GraphicsSize a, GraphicsSize b)
        {
            return a.m_Width == b.m_Width && a.m_Height == b.m_Height;
        }

        public static bool operator !=(GraphicsSize a, GraphicsSize b)
        {
            return !(a == b);
        }

        public override bool Equals(object o)
        {
            return o is GraphicsSize && this == (GraphicsSize)o;
        }

        public override int GetHashCode()
        {
            // Width goes in the low bits and height sixteen bits up, so for 1920 by 1080 the hash
            // is (1080 << 16) ^ 1920 = 70778880 + 1920 = 70780800.
            return m_Width ^ (m_Height << 16);
        }
    }

    /// <summary>
    /// Read-only rectangle; Right and Bottom are derived, so X 10 and Width 100 give Right 110, and
    /// a negative width gives a Right left of Left, as nothing normalises it.
    /// </summary>
    public struct GraphicsRectangleF
    {
        private float m_X;
        private float m_Y;
        private float m_Width;
        private float m_Height;

        public GraphicsRectangleF(float x, float y, float width, float height)
        {
            m_X = x;
            m_Y = y;
            m_Width = width;
            m_Height = height;
        }

        public float X { get { return m_X; } }
        public float Y { get { return m_Y; } }
        public float Width { get { return m_Width; } }
        public float Height { get { return m_Height; } }
        public float Left { get { return m_X; } }
        public float Top { get { return m_Y; } }
        public float Right { get { return m_X + m_Width; } }
        public float Bottom { get { return m_Y + m_Height; } }
    }

    /// <summary>
    /// A box given by its origin and its extent.
    /// </summary>
    public struct GraphicsCubeF
    {
        /// <summary>
        /// Holds only the two vectors; unlike the rectangle it derives no far corner.
        /// </summary>
        private GraphicsVector m_Location;
        private GraphicsVector m_Dimensions;

        public GraphicsCubeF(GraphicsVector location, GraphicsVector dimensions)
        {
            m_Location = location;
            m_Dimensions = dimensions;
        }

        public GraphicsVector Location { get { return m_Location; } }
        public GraphicsVector Dimensions { get { return m_Dimensions; } }
    }

    /// <summary>
    /// A colour with float components from 0 to 1; the default value is transparent black.
    /// </summary>
    public struct ColorF
    {
        /// <summary>
        /// Neither the fields nor the constructor clamp, so values outside 0 to 1 are kept as given
        /// until a consumer converts them.
        /// </summary>
        public float R;
        public float G;
        public float B;
        public float A;

        public ColorF(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>
        /// Each of these builds a new opaque (or for Transparent, fully clear) colour on every
        /// read.
        /// </summary>
        public static ColorF Black { get { return new ColorF(0, 0, 0, 1); } }
        public static ColorF White { get { return new ColorF(1, 1, 1, 1); } }
        public static ColorF Transparent { get { return new ColorF(0, 0, 0, 0); } }
        public static ColorF Green { get { return new ColorF(0, 1, 0, 1); } }
    }

    /// <summary>
    /// A frame rate as a fraction, for example 30000/1001.
    /// </summary>
    public struct GraphicsRational
    {
        /// <summary>
        /// Kept as given: no reduction (60/2 stays 60/2) and no check that the denominator is not
        /// zero.
        /// </summary>
        private int m_Numerator;
        private int m_Denominator;

        public GraphicsRational(int numerator, int denominator)
        {
            m_Numerator = numerator;
            m_Denominator = denominator;
        }

        public int Numerator { get { return m_Numerator; } }
        public int Denominator { get { return m_Denominator; } }
    }

    /// <summary>
    /// A locked pixel buffer: 32-bit BGRA rows of Stride bytes starting at Data.
    /// </summary>
    public struct GraphicsData
    {
        /// <summary>
        /// Row y starts at Data + y * Stride, so pixel addressing must step by Stride rather than
        /// by Size.Width * 4.
        /// </summary>
        public GraphicsSize Size;
        public int Stride;
        public IntPtr Data;
    }

    public struct GraphicsSurfaceProperties
    {
        public GraphicsSize Size;
        public GraphicsSurfaceType Type;
    }

    public struct GraphicsTransformProperties
    {
        public GraphicsVector Scale;
        public GraphicsVector OwnerScale;
        public GraphicsVector Pan;
        public GraphicsVector Rotate;
        public GraphicsVector RotateOrigin;
        public GraphicsVector CenterOffset;
    }

    /// <summary>
    /// A closed polygon in surface pixels.
    /// </summary>
    public class GraphicsShapeProperties
    {
        /// <summary>
        /// The array is held by reference, so changes made to it after it is handed over are seen
        /// by whoever holds these properties; null is not rejected here.
        /// </summary>
        public GraphicsVector2[] Points;
    }

    /// <summary>
    /// Only the font; TextObjectBase.ToProperties returns this base type while building a
    /// GraphicsTextProperties, which TextObject casts back.
    /// </summary>
    public abstract class GraphicsTextPropertiesBase
    {
        public string FontFamily { get; set; }
        public float FontSize { get; set; }
        public GraphicsFontWeight Weight { get; set; }
        public GraphicsFontStyle Style { get; set; }
    }

    /// <summary>
    /// A text layout: the font, the fill brush and stroke, and the box of Width by Height that the
    /// text is laid out in.
    /// </summary>
    public class GraphicsTextProperties : GraphicsTextPropertiesBase
    {
        public GraphicsBrush StrokeBrush;
        public GraphicsStrokeStyle StrokeStyle;
        public float StrokeWidth;
        public GraphicsBrush FillBrush;
        public float Width;
        public float Height;
        public GraphicsWordWrapping WordWrapping;

        public bool IgnoreOverhang { get; set; }

        /// <summary>
        /// A null stroke brush or style and a stroke width of 0 are accepted;
        /// TextObjectBase.ToProperties passes exactly these.
        /// </summary>
        public GraphicsTextProperties(string fontFamily, float fontSize, GraphicsFontWeight weight, GraphicsFontStyle style, GraphicsBrush strokeBrush, GraphicsStrokeStyle strokeStyle, float strokeWidth, GraphicsBrush fillBrush, float width, float height)
        {
            FontFamily = fontFamily;
            FontSize = fontSize;
            Weight = weight;
            Style = style;
            StrokeBrush = strokeBrush;
            StrokeStyle = strokeStyle;
            StrokeWidth = strokeWidth;
            FillBrush = fillBrush;
            Width = width;
            Height = height;
            // Every new layout starts without wrapping, and IgnoreOverhang starts false;
            // TextObject.OnRender sets WordWrapping after construction when it wants wrapping.
            WordWrapping = GraphicsWordWrapping.NoWrap;
        }
    }

    public class GraphicsBrushProperties
    {
        public GraphicsBrushType Type;
        public ColorF Color;
    }

    public class GraphicsStrokeStyleProperties
    {
    }

    /// <summary>
    /// Names a built-in mesh; the device builds the vertices from it.
    /// </summary>
    public class GraphicsVertexDescription
    {
        /// <summary>
        /// The constructor stores the type unchecked.
        /// </summary>
        public GraphicsGeometryType Type;

        public GraphicsVertexDescription(GraphicsGeometryType t)
        {
            Type = t;
        }
    }
}
