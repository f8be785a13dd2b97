/*
 * TextObjectBase keeps the text and font as named properties and mirrors the text into the data
 * field "<object>.Text", while TextObject adds auto size, wrapping and text effects and does the
 * drawing. A data item or the Text setter goes through SetTextData to the Text property;
 * OnPropertyChanged then sends text changes to SetText, which updates the data field, and font
 * changes to ResetText, which asks for a new render. Each render builds a layout from
 * ToProperties, sizes the object from it if asked, then draws it on the object's surface.
 */
using System;

namespace GraphicsEngine
{
    /// <summary>
    /// An object showing a text in one font, exposed as the data field "&lt;object&gt;.Text".
    /// </summary>
    public abstract class TextObjectBase : GraphicsObject, IGraphicsFont
    {
        public const string TEXT_PROPERTY = "Text";
        public const string FONT_FAMILY_PROPERTY = "FontFamily";
        public const string FONT_SIZE_PROPERTY = "FontSize";
        public const string FONT_WEIGHT_PROPERTY = "FontWeight";
        public const string FONT_STYLE_PROPERTY = "FontStyle";
        public const string FILL_PROPERTY = "Fill";

        protected TextObjectBase(GraphicsCompositionBase c) : base(c)
        {
            // Defaults: empty text, Arial, 48, regular, normal.
            AddProperty(TEXT_PROPERTY, "");
            AddProperty(FONT_FAMILY_PROPERTY, "Arial");
            AddProperty(FONT_SIZE_PROPERTY, 48.0F);
            AddProperty(FONT_WEIGHT_PROPERTY, GraphicsFontWeight.Regular);
            AddProperty(FONT_STYLE_PROPERTY, GraphicsFontStyle.Normal);
            AddProperty(FILL_PROPERTY, new GraphicsBrush(c));
            // Must come after the Text property is added, because the Text getter used for the
            // field's first value reads that property.
            m_Data.Add(TEXT_PROPERTY, GraphicsDataType.Text, this, this, Text);
        }

        /// <summary>
        /// Setting the text goes through SetTextData, as a data update does.
        /// </summary>
        public string Text
        {
            get { return (string)GetProperty(TEXT_PROPERTY).Value; }
            set { SetTextData(value); }
        }

        public string FontFamily
        {
            get { return (string)GetProperty(FONT_FAMILY_PROPERTY).Value; }
            set { GetProperty(FONT_FAMILY_PROPERTY).Value = value; }
        }

        public float FontSize
        {
            get { return GetPropertySingle(FONT_SIZE_PROPERTY); }
            set { SetPropertySingle(FONT_SIZE_PROPERTY, value); }
        }

        public GraphicsBrush Fill
        {
            get { return (GraphicsBrush)GetProperty(FILL_PROPERTY).Value; }
        }

        /// <summary>
        /// The font, the fill and the object's box, as a text layout.
        /// </summary>
        public GraphicsTextPropertiesBase ToProperties()
        {
            // No stroke (null brush and style, width 0); the box is the object's Width and Height,
            // and wrapping is left at NoWrap for the caller to change.
            return new GraphicsTextProperties(FontFamily, FontSize, (GraphicsFontWeight)GetProperty(FONT_WEIGHT_PROPERTY).Value, (GraphicsFontStyle)GetProperty(FONT_STYLE_PROPERTY).Value, null, null, 0, Fill, Width, Height);
        }

        /// <summary>
        /// The text's layout is made again at the next render.
        /// </summary>
        protected virtual void ResetText()
        {
            Invalidate(InvalidatedType.Render);
        }

        protected virtual void SetTextData(string value)
        {
            GetProperty(TEXT_PROPERTY).Value = value;
        }

        /// <summary>
        /// Called for every change of the text; keeps the data field's value in step.
        /// </summary>
        protected virtual void SetText(string value)
        {
            m_Data.UpdateValue(TEXT_PROPERTY, value);
        }

        protected virtual void OnProcessTextData(IGraphicsDataItem[] i)
        {
            foreach (IGraphicsDataItem item in i)
            {
                // Only an item named exactly "<Name>.Text", for example "Title.Text" for an object
                // named Title, is taken; when several match, each is applied in turn, so the last
                // one stays.
                if (item.Name == Name + "." + TEXT_PROPERTY)
                    SetTextData(item.Value);
            }
        }

        protected override void OnProcessData(IGraphicsDataItem[] items)
        {
            OnProcessTextData(items);
        }

        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            switch (e.Property.Name)
            {
                case TEXT_PROPERTY:
                    // A text change only updates the data field here; it does not call ResetText.
                    SetText((string)e.Property.Value);
                    break;
                // The four font properties fall through to ResetText; a change of Fill is not
                // listed and goes straight to the base.
                case FONT_FAMILY_PROPERTY:
                case FONT_SIZE_PROPERTY:
                case FONT_WEIGHT_PROPERTY:
                case FONT_STYLE_PROPERTY:
                    ResetText();
                    break;
            }
            // Runs for every property, so the base class still sees text and font changes.
            base.OnPropertyChanged(e);
        }
    }

    [GraphicsXMLAttribute("Text", true)]
    public class TextObject : TextObjectBase
    {
        public const string AUTO_SIZE_PROPERTY = "AutoSize";
        public const string WORD_WRAPPING_PROPERTY = "WordWrapping";
        public const string TEXT_EFFECT_PROPERTY = "TextEffect";

        public TextObject(GraphicsCompositionBase c) : base(c)
        {
            // Defaults: no auto size, wrapping on, no text effect.
            AddProperty(AUTO_SIZE_PROPERTY, GraphicsAutoSize.None);
            AddProperty(WORD_WRAPPING_PROPERTY, GraphicsWordWrapping.Wrap);
            AddProperty(TEXT_EFFECT_PROPERTY, GraphicsTextEffect.None);
        }

        public GraphicsAutoSize AutoSize
        {
            get { return (GraphicsAutoSize)GetProperty(AUTO_SIZE_PROPERTY).Value; }
            set { GetProperty(AUTO_SIZE_PROPERTY).Value = value; }
        }

        public GraphicsWordWrapping WordWrapping
        {
            get { return (GraphicsWordWrapping)GetProperty(WORD_WRAPPING_PROPERTY).Value; }
            set { GetProperty(WORD_WRAPPING_PROPERTY).Value = value; }
        }

        public GraphicsTextEffect TextEffect
        {
            get { return (GraphicsTextEffect)GetProperty(TEXT_EFFECT_PROPERTY).Value; }
            set { GetProperty(TEXT_EFFECT_PROPERTY).Value = value; }
        }

        /// <summary>
        /// Takes the font and the fill colour of a text layout.
        /// </summary>
        public void FromProperties(GraphicsTextPropertiesBase p)
        {
            // Family and size go through their setters; weight and style have no setters, so they
            // are set on the properties directly.
            FontFamily = p.FontFamily;
            FontSize = p.FontSize;
            GetProperty(FONT_WEIGHT_PROPERTY).Value = p.Weight;
            GetProperty(FONT_STYLE_PROPERTY).Value = p.Style;
            GraphicsTextProperties tp = p as GraphicsTextProperties;
            // Only the colour is copied into this object's own fill brush; the layout's stroke is
            // ignored.
            if (tp != null && tp.FillBrush != null)
                Fill.Color = tp.FillBrush.Color;
        }

        /// <summary>
        /// Lays the text out in the object's box, wrapping only when WordWrapping is Wrap and the
        /// SingleLine effect is off. An auto size takes the width or height from the layout before
        /// drawing.
        /// </summary>
        protected override void OnRender(GraphicsContext ctx)
        {
            GraphicsTextProperties tp = (GraphicsTextProperties)ToProperties();
            // TextEffect is tested as flags: WordWrapping Wrap with the SingleLine bit set gives
            // NoWrap.
            bool wrap = WordWrapping == GraphicsWordWrapping.Wrap && (TextEffect & GraphicsTextEffect.SingleLine) == 0;
            tp.WordWrapping = wrap ? GraphicsWordWrapping.Wrap : GraphicsWordWrapping.NoWrap;
            // The layout is made anew for each render and disposed when the using block ends, also
            // on the early return below.
            using (GraphicsText txt = m_Composition.Device.CreateText(tp))
            {
                txt.Text = Text;
                // With AutoSize Width, a layout measuring 300 wide sets Width to 300 before
                // CreateSurface, so the surface is made at the new size.
                if (AutoSize == GraphicsAutoSize.Width)
                    Width = txt.LayoutSize.Width;
                else if (AutoSize == GraphicsAutoSize.Height)
                    Height = txt.LayoutSize.Height;
                CreateSurface();
                if (Surface == null)
                    return;
                ctx.Clear(Surface, ColorF.Transparent);
                ctx.BeginRender(Surface);
                // Drawn at the top left of the object's own surface.
                ctx.DrawText(txt, 0, 0);
                ctx.EndRender();
            }
        }
    }
}
