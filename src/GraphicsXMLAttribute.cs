using System;
using System.Collections.Generic;

namespace GraphicsEngine
{
    /// <summary>
    /// Names the XML element of a class. Every class carrying it can be made again from its
    /// element name through FindType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class GraphicsXMLAttribute : Attribute
    {
        private string m_TypeName;
        private bool m_EditorVisible;
        private static readonly Lazy<Dictionary<string, Type>> m_Types = new Lazy<Dictionary<string, Type>>(FindTypes);

        public string TypeName { get { return m_TypeName; } }
        public bool EditorVisible { get { return m_EditorVisible; } }

        public GraphicsXMLAttribute(string typeName, bool editorVisible)
        {
            m_TypeName = typeName;
            m_EditorVisible = editorVisible;
        }

        /// <summary>
        /// Null when no class of that name can be made from a composition or from nothing. The
        /// top composition is made by its document, so "Composition" names the layer.
        /// </summary>
        public static Type FindType(string typeName)
        {
            Type res;
            return m_Types.Value.TryGetValue(typeName, out res) ? res : null;
        }

        private static Dictionary<string, Type> FindTypes()
        {
            Dictionary<string, Type> types = new Dictionary<string, Type>();
            foreach (Type t in typeof(GraphicsXMLAttribute).Assembly.GetTypes())
            {
                GraphicsXMLAttribute a = GetAttribute(t);
                bool creatable = t.GetConstructor(new Type[] { typeof(GraphicsCompositionBase) }) != null || t.GetConstructor(Type.EmptyTypes) != null;
                if (a != null && !t.IsAbstract && creatable)
                    types[a.TypeName] = t;
            }
            return types;
        }

        public static GraphicsXMLAttribute GetAttribute(Type t)
        {
            return (GraphicsXMLAttribute)Attribute.GetCustomAttribute(t, typeof(GraphicsXMLAttribute), false);
        }
    }

    /// <summary>
    /// Carried by a value type to say how an animation moves between two of its values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public abstract class GraphicsAnimatorAttribute : Attribute
    {
        public abstract object Animate(float position, object fromValue, object toValue);
    }
}
