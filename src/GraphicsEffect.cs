/*
 * Exposes an effect's settings as named entries in the property store inherited from
 * GraphicsResourceProperties, through typed accessors that read and write those entries. The
 * constructor seeds every entry from GraphicsEffectProperties.Defaults, except Type, which starts
 * as None. ToProperties packs the current entries into a GraphicsEffectProperties struct, and
 * CreateResource hands that struct to the composition's device to build the effect. Clone and
 * FromProperties use the same struct to copy values from one effect to another.
 */
using System;

namespace GraphicsEngine
{
    [GraphicsXMLAttribute("Effect", true)]
    public class GraphicsEffect : GraphicsResourceProperties
    {
        public GraphicsEffectMode Mode
        {
            // Convert.ToInt32 accepts the boxed enum the setter stores or a plain number, and the
            // cast turns it back into the enum. A null entry converts to 0, so it reads as the
            // enum's zero value.
            get { return (GraphicsEffectMode)Convert.ToInt32(GetProperty(MODE_PROPERTY).Value); }
            set { GetProperty(MODE_PROPERTY).Value = value; }
        }
        public GraphicsVector2 Offset
        {
            get { 
                // A null entry reads as a default-constructed vector and never reaches the cast.
                object v = GetProperty(OFFSET_PROPERTY).Value;
                if (v == null)
                {
                    return new GraphicsVector2();
                }
                return (GraphicsVector2)v;
            }
            set { GetProperty(OFFSET_PROPERTY).Value = value; }
        }
        public GraphicsVector2 Angle
        {
            get { 
                object v = GetProperty(ANGLE_PROPERTY).Value;
                if (v == null)
                {
                    return new GraphicsVector2();
                }

                return (GraphicsVector2)v;
            }
            set { GetProperty(ANGLE_PROPERTY).Value = value; }
        }
        public GraphicsVector2 CenterOffset
        {
            get { 
                object v = GetProperty(CENTER_OFFSET_PROPERTY).Value;
                if (v == null)
                {
                    return new GraphicsVector2();
                }

                return (GraphicsVector2)v;
            }
            set { GetProperty(CENTER_OFFSET_PROPERTY).Value = value; }
        }
        public GraphicsEffectType Type
        {
            get { return (GraphicsEffectType)Convert.ToInt32(GetProperty(TYPE_PROPERTY).Value); }
            set { GetProperty(TYPE_PROPERTY).Value = value; }
        }
        public float BlurAmount
        {
            // Convert.ToSingle turns a null entry into 0 and accepts any numeric stored value.
            get { return Convert.ToSingle(GetProperty(BLUR_AMOUNT_PROPERTY).Value); }
            set { GetProperty(BLUR_AMOUNT_PROPERTY).Value = value; }
        }

        public ColorF Color
        {
            get {
                // As with the vectors, a null entry reads as a default-constructed ColorF.
                object v = GetProperty(COLOR_PROPERTY).Value;
                if (v == null)
                {
                    return new ColorF();
                }

                return (ColorF)v;
            }
            set { GetProperty(COLOR_PROPERTY).Value = value; }
        }
        public float Depth
        {
            // Unlike the other accessors, Depth goes through the base class's single-precision
            // helpers rather than reading Value directly.
            get { return GetPropertySingle(DEPTH_PROPERTY); }
            set { SetPropertySingle(DEPTH_PROPERTY, value); }
        }
        
        /// <summary>
        /// These strings are the keys of the property store. Each one must match the key given to
        /// AddProperty in the constructor and to GetProperty in its accessor.
        /// </summary>
        public const string TYPE_PROPERTY = "Type";
        public const string BLUR_AMOUNT_PROPERTY = "BlurAmount";
        public const string COLOR_PROPERTY = "Color";
        public const string OFFSET_PROPERTY = "Offset";
        public const string MODE_PROPERTY = "Mode";
        public const string ANGLE_PROPERTY = "Angle";
        public const string CENTER_OFFSET_PROPERTY = "CenterOffset";
        public const string DEPTH_PROPERTY = "Depth";

        public GraphicsEffect(GraphicsCompositionBase c) : base(c)
        {
            GraphicsEffectProperties props = GraphicsEffectProperties.Defaults();
            // Type is seeded explicitly because Defaults never sets a Type.
            AddProperty(TYPE_PROPERTY, GraphicsEffectType.None);
            AddProperty(BLUR_AMOUNT_PROPERTY, props.BlurAmount);
            AddProperty(COLOR_PROPERTY, props.Color);
            AddProperty(OFFSET_PROPERTY, props.Offset);
            AddProperty(MODE_PROPERTY, props.Mode);
            AddProperty(ANGLE_PROPERTY, props.Angle);
            AddProperty(CENTER_OFFSET_PROPERTY, props.CenterOffset);
            AddProperty(DEPTH_PROPERTY, props.Depth);
        }
        

        protected override GraphicsResource CreateResource()
        {
            // The struct is built fresh from the current entries, so the device creates the effect
            // from the values held at this moment.
            GraphicsEffectProperties props = ToProperties();
            return m_Composition.Device.CreateEffect(props);
        }

        public void FromProperties(GraphicsEffectProperties p)
        {
            // Each assignment goes through its setter, so every entry, Type included, is
            // overwritten from p.
            Type = p.Type;
            BlurAmount = p.BlurAmount;
            Color = p.Color;
            
            Mode = p.Mode;
            Offset = p.Offset;

            Angle = p.Angle;
            CenterOffset = p.CenterOffset;
            Depth = p.Depth;
        }
        public GraphicsEffectProperties ToProperties()
        {
            return new GraphicsEffectProperties
            {
                Type = Type,
                BlurAmount = BlurAmount,
                Color = Color,
                Mode = Mode,
                Offset = Offset,
                Angle = Angle,
                CenterOffset = CenterOffset,
                Depth = Depth
            };
        }

        public override string ToString()
        {
            // Gives the effect type's name, for example "None" for a newly constructed effect.
            return Type.ToString();
        }

        public override object Clone()
        {
            // The new effect shares this one's composition and starts with the default entries.
            // FromProperties then overwrites them with a snapshot of this effect, so the copy
            // holds the same values in its own entries.
            GraphicsEffect eft = new GraphicsEffect(m_Composition);
            GraphicsEffectProperties props = ToProperties();
            eft.FromProperties(props);
            return eft;
        }
    }
}
