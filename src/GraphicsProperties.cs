using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace GraphicsEngine
{
    public class GraphicsPropertyEventArgs : EventArgs
    {
        private GraphicsProperty m_Property;

        public GraphicsProperty Property { get { return m_Property; } }

        public GraphicsPropertyEventArgs(GraphicsProperty p)
        {
            m_Property = p;
        }
    }

    /// <summary>
    /// One named value of a GraphicsProperties. StaticValue is the value set outside animation,
    /// the one a document stores; an animation changes Value only, and names itself as the
    /// CurrentChangeSource.
    /// </summary>
    public class GraphicsProperty
    {
        private GraphicsProperties m_Owner;
        private string m_Name;
        private object m_Value;
        private object m_StaticValue;
        private object m_PreviousValue;
        private object m_ChangeSource;

        public string Name { get { return m_Name; } }
        public object StaticValue { get { return m_StaticValue; } }
        public object PreviousValue { get { return m_PreviousValue; } }
        public object CurrentChangeSource { get { return m_ChangeSource; } }

        /// <summary>
        /// A static-only property is never animated; every value set becomes its static value.
        /// </summary>
        public bool StaticOnly { get; set; }

        internal GraphicsProperty(GraphicsProperties owner, string name, object value)
        {
            m_Owner = owner;
            m_Name = name;
            m_Value = m_StaticValue = m_PreviousValue = value;
            Attach(value, true);
        }

        public object Value
        {
            get { return m_Value; }
            set { SetValue(value, null, true); }
        }

        /// <summary>
        /// Sets the current value, and with isStatic also the static value. The owner is told
        /// once, and only when the current value really changes.
        /// </summary>
        public void SetValue(object value, object changeSource, bool isStatic)
        {
            if (isStatic || StaticOnly)
                m_StaticValue = value;
            m_ChangeSource = changeSource;
            if (object.Equals(m_Value, value))
                return;

            m_PreviousValue = m_Value;
            Attach(m_Value, false);
            m_Value = value;
            Attach(value, true);
            m_Owner.RaisePropertyChanged(this);
        }

        /// <summary>
        /// Makes the current value the static one, so it is what the document keeps.
        /// </summary>
        public void SetAsDefault()
        {
            m_StaticValue = m_Value;
            m_ChangeSource = null;
        }

        // A change inside a value that is itself a GraphicsProperties, such as a brush's colour,
        // is reported as a change of this property.
        private void Attach(object value, bool attach)
        {
            GraphicsProperties p = value as GraphicsProperties;
            if (p == null)
                return;
            if (attach)
                p.PropertyChanged += Nested_PropertyChanged;
            else
                p.PropertyChanged -= Nested_PropertyChanged;
        }

        private void Nested_PropertyChanged(object sender, GraphicsPropertyEventArgs e)
        {
            m_Owner.RaisePropertyChanged(this);
        }

        /// <summary>
        /// Plain values are written in the invariant culture; vectors, sizes and colours as their
        /// components separated by commas.
        /// </summary>
        internal static string ToXMLString(object v)
        {
            if (v is GraphicsVector)
            {
                GraphicsVector g = (GraphicsVector)v;
                return Join(g.X, g.Y, g.Z);
            }
            if (v is GraphicsVector2)
            {
                GraphicsVector2 g = (GraphicsVector2)v;
                return Join(g.X, g.Y);
            }
            if (v is GraphicsSize)
            {
                GraphicsSize g = (GraphicsSize)v;
                return Join(g.Width, g.Height);
            }
            if (v is ColorF)
            {
                ColorF g = (ColorF)v;
                return Join(g.R, g.G, g.B, g.A);
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static string Join(params float[] f)
        {
            return string.Join(",", f.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Reads a value written by ToXMLString back as type t; a null t keeps the text.
        /// </summary>
        internal static object FromXMLString(string s, Type t)
        {
            if (t == null || t == typeof(string))
                return s;
            if (t.IsEnum)
                return Enum.Parse(t, s);
            float[] f = null;
            if (t == typeof(GraphicsVector) || t == typeof(GraphicsVector2) || t == typeof(GraphicsSize) || t == typeof(ColorF))
                f = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (t == typeof(GraphicsVector))
                return new GraphicsVector(f[0], f[1], f[2]);
            if (t == typeof(GraphicsVector2))
                return new GraphicsVector2(f[0], f[1]);
            if (t == typeof(GraphicsSize))
                return new GraphicsSize((int)f[0], (int)f[1]);
            if (t == typeof(ColorF))
                return new ColorF(f[0], f[1], f[2], f[3]);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// An ordered list of property sets, such as a storyboard's animations or a gradient's stops.
    /// </summary>
    public class GraphicsPropertiesList
    {
        private List<GraphicsProperties> m_Items = new List<GraphicsProperties>();

        public int Count
        {
            get { lock (m_Items) return m_Items.Count; }
        }

        public GraphicsProperties this[int index]
        {
            get { lock (m_Items) return m_Items[index]; }
        }

        public void Add(GraphicsProperties p)
        {
            lock (m_Items) m_Items.Add(p);
        }

        public void Remove(GraphicsProperties p)
        {
            lock (m_Items) m_Items.Remove(p);
        }

        public void Clear()
        {
            lock (m_Items) m_Items.Clear();
        }
    }

    /// <summary>
    /// Named values kept in the order they were added. Each real change is reported through
    /// OnPropertyChanged and the PropertyChanged event. The XML form is one element named by the
    /// class's GraphicsXMLAttribute: plain values are attributes, and a value that is itself a
    /// GraphicsProperties or a GraphicsPropertiesList is a child element named by the property,
    /// holding the value's own element or the list's elements.
    /// </summary>
    public abstract class GraphicsProperties : GraphicsBase
    {
        private List<GraphicsProperty> m_Properties = new List<GraphicsProperty>();

        public delegate void PropertyChangedEventHandler(object sender, GraphicsPropertyEventArgs e);
        public event PropertyChangedEventHandler PropertyChanged;

        protected void AddProperty(string name, object value)
        {
            m_Properties.Add(new GraphicsProperty(this, name, value));
        }

        /// <summary>
        /// Null when there is no property of that name.
        /// </summary>
        public GraphicsProperty GetProperty(string name)
        {
            foreach (GraphicsProperty p in m_Properties)
            {
                if (p.Name == name)
                    return p;
            }
            return null;
        }

        protected float GetPropertySingle(string name)
        {
            return Convert.ToSingle(GetProperty(name).Value);
        }

        protected void SetPropertySingle(string name, float value)
        {
            GetProperty(name).Value = value;
        }

        protected GraphicsVector GetPropertyVector(string name)
        {
            return (GraphicsVector)GetProperty(name).Value;
        }

        protected void SetPropertyVector(string name, GraphicsVector value)
        {
            GetProperty(name).Value = value;
        }

        /// <summary>
        /// The composition that a value read from XML for this property is made in.
        /// </summary>
        protected virtual GraphicsCompositionBase GetCompositionForProperty(GraphicsProperty p)
        {
            return null;
        }

        internal void RaisePropertyChanged(GraphicsProperty p)
        {
            OnPropertyChanged(new GraphicsPropertyEventArgs(p));
        }

        protected virtual void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Values that are themselves property sets belong to this one and go with it.
        /// </summary>
        protected override void DisposeInternal()
        {
            foreach (GraphicsProperty p in m_Properties)
                (p.Value as GraphicsProperties)?.Dispose();
            base.DisposeInternal();
        }

        /// <summary>
        /// Writes the static values, the ones set outside animation.
        /// </summary>
        public virtual XmlNode ToXML(XmlDocument doc, GraphicsXMLFlags flags)
        {
            XmlElement n = doc.CreateElement(GraphicsXMLAttribute.GetAttribute(GetType()).TypeName);
            foreach (GraphicsProperty p in m_Properties)
            {
                object v = p.StaticValue;
                if (v is GraphicsProperties)
                {
                    n.AppendChild(doc.CreateElement(p.Name)).AppendChild(((GraphicsProperties)v).ToXML(doc, flags));
                }
                else if (v is GraphicsPropertiesList)
                {
                    GraphicsPropertiesList l = (GraphicsPropertiesList)v;
                    XmlNode c = n.AppendChild(doc.CreateElement(p.Name));
                    for (int i = 0; i < l.Count; i++)
                        c.AppendChild(l[i].ToXML(doc, flags));
                }
                else if (v != null)
                {
                    n.SetAttribute(p.Name, GraphicsProperty.ToXMLString(v));
                }
            }
            return n;
        }

        /// <summary>
        /// Reads what ToXML wrote. Attributes and children that name no property are left for the
        /// caller, as a composition's objects are. Plain values take the type of the value they
        /// replace; property sets are made anew from their element names, and lists are refilled.
        /// The reader needs nothing from context and state.
        /// </summary>
        public void FromXML(XmlNode node, object context, object state)
        {
            foreach (XmlAttribute a in node.Attributes)
            {
                GraphicsProperty p = GetProperty(a.Name);
                if (p != null && !(p.Value is GraphicsProperties) && !(p.Value is GraphicsPropertiesList))
                    p.Value = GraphicsProperty.FromXMLString(a.Value, p.Value == null ? null : p.Value.GetType());
            }
            foreach (XmlNode c in node.ChildNodes)
            {
                GraphicsProperty p = GetProperty(c.Name);
                if (p == null || !(c is XmlElement))
                    continue;
                GraphicsPropertiesList l = p.Value as GraphicsPropertiesList;
                if (l != null)
                {
                    l.Clear();
                    foreach (XmlNode item in c.ChildNodes)
                    {
                        if (item is XmlElement)
                            l.Add(CreateFromXML(item, GetCompositionForProperty(p)));
                    }
                }
                else if (c.FirstChild is XmlElement)
                {
                    p.Value = CreateFromXML(c.FirstChild, GetCompositionForProperty(p));
                }
            }
        }

        /// <summary>
        /// Makes the class named by the element, in composition c where its constructor takes one,
        /// and reads the element into it; a composition inside it gets its objects too. Null for
        /// an unknown element name.
        /// </summary>
        public static GraphicsProperties CreateFromXML(XmlNode node, GraphicsCompositionBase c)
        {
            Type t = GraphicsXMLAttribute.FindType(node.Name);
            if (t == null)
                return null;
            GraphicsProperties o;
            if (t.GetConstructor(new Type[] { typeof(GraphicsCompositionBase) }) != null)
                o = (GraphicsProperties)Activator.CreateInstance(t, c);
            else
                o = (GraphicsProperties)Activator.CreateInstance(t);
            o.FromXML(node, null, null);
            (o as GraphicsCompositionRenderBase)?.ImportObjects(node);
            return o;
        }
    }
}
