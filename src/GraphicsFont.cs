/*
 * An immutable description of one font face: family, face name, weight and style, all fixed at
 * construction.
 */
namespace GraphicsEngine
{
    public class GraphicsFont
    {
        public string FamilyName
        {
            get { return m_FamilyName; }
        }
        public string Name
        {
            get { return m_Name; }
        }
        public int Weight
        {
            // Weight is stored as the GraphicsFontWeight enum but exposed as that enum's integer
            // value.
            get { return (int)m_Weight; }
        }
        public GraphicsFontStyle Style
        {
            get { return m_Style; }
        }

        private string m_Name;
        private GraphicsFontWeight m_Weight;
        private GraphicsFontStyle m_Style;
        private string m_FamilyName;

        public GraphicsFont(string szFamilyName, string szName, GraphicsFontWeight iWeight, GraphicsFontStyle iStyle)
        {

            m_FamilyName = szFamilyName;
            m_Name = szName;
            m_Weight = iWeight;
            m_Style = iStyle;

        }

    }
}
