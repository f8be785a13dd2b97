/*
 * One stop of a gradient, holding a position and a colour as property entries, with a factory
 * method and a copy method.
 */
using System;

namespace GraphicsEngine
{
    [GraphicsXMLAttribute("GradientStop", true)]
    public class GraphicsGradientStop : GraphicsProperties, ICloneable
    {
        public const string POSITION_PROPERTY = "Position";
        public const string COLOR_PROPERTY = "Color";

        
        public float Position
        {
            // Convert.ToSingle turns a null entry into 0 and accepts any numeric stored value.
            get { return Convert.ToSingle(GetProperty(POSITION_PROPERTY).Value); }
            set { GetProperty(POSITION_PROPERTY).Value = value; }
        }

        public ColorF Color
        {
            get { 
                object v = GetProperty(COLOR_PROPERTY).Value;
                // A null entry reads as a default-constructed ColorF.
                if (v == null)
                {
                    return new ColorF();
                }

                return (ColorF)v; 
            }
            set { GetProperty(COLOR_PROPERTY).Value = value; }
        }

        public GraphicsGradientStop()
        {
            // A new stop starts at position 0 with a transparent colour.
            AddProperty(POSITION_PROPERTY, 0.0F);
            AddProperty(COLOR_PROPERTY, ColorF.Transparent);
        }
        public static GraphicsGradientStop Create(float pos, ColorF col)
        {
            // Create runs the parameterless constructor and then overwrites both entries through
            // the setters.
            return new GraphicsGradientStop
            {
                Position = pos,
                Color = col
            };
        }

        public object Clone()
        {
            // The copy gets its own entries holding this stop's values.
            return new GraphicsGradientStop
            {
                Position = Position,
                Color = Color
            };
        }
    }
}
