using System;
using System.Collections.Generic;

namespace GraphicsEngine
{
    /// <summary>
    /// The animations played for one event, optionally tied to one data field.
    /// </summary>
    [GraphicsXMLAttribute("Storyboard", true)]
    public class GraphicsStoryboard : GraphicsCompositionProperties
    {
        public const string TYPE_PROPERTY = "Type";
        public const string DATA_NAME_PROPERTY = "DataName";
        public const string ANIMATIONS_PROPERTY = "Animations";

        public GraphicsStoryboard(GraphicsCompositionBase c) : base(c)
        {
            AddProperty(TYPE_PROPERTY, GraphicsEventType.None);
            AddProperty(DATA_NAME_PROPERTY, "");
            AddProperty(ANIMATIONS_PROPERTY, new GraphicsPropertiesList());
        }

        public GraphicsEventType Type
        {
            get { return (GraphicsEventType)GetProperty(TYPE_PROPERTY).Value; }
            set { GetProperty(TYPE_PROPERTY).Value = value; }
        }

        public string DataName
        {
            get { return (string)GetProperty(DATA_NAME_PROPERTY).Value; }
            set { GetProperty(DATA_NAME_PROPERTY).Value = value; }
        }

        public GraphicsPropertiesList Animations
        {
            get { return (GraphicsPropertiesList)GetProperty(ANIMATIONS_PROPERTY).Value; }
        }

        public bool HasAnimations()
        {
            return Animations.Count > 0;
        }

        /// <summary>
        /// Adds one animation per builder to the timeline.
        /// </summary>
        public void Build(GraphicsTimeline t)
        {
            GraphicsPropertiesList l = Animations;
            for (int i = 0; i < l.Count; i++)
                t.Animations.Add(new GraphicsAnimation(t, (GraphicsAnimationBuilder)l[i], m_Composition));
        }

        public GraphicsAnimationBuilder[] GetAnimationBuildersForObject(string objectName)
        {
            GraphicsPropertiesList l = Animations;
            List<GraphicsAnimationBuilder> res = new List<GraphicsAnimationBuilder>();
            for (int i = 0; i < l.Count; i++)
            {
                GraphicsAnimationBuilder b = (GraphicsAnimationBuilder)l[i];
                if (b.Object == objectName)
                    res.Add(b);
            }
            return res.ToArray();
        }

        public static GraphicsAnimationBuilderType GetAnimationBuilderType(GraphicsEventType e)
        {
            return e == GraphicsEventType.Continuous ? GraphicsAnimationBuilderType.Continuous : GraphicsAnimationBuilderType.Transition;
        }
    }

    /// <summary>
    /// One animation of a storyboard: the named property of the named object moves from From to
    /// To between Start and Stop, in seconds.
    /// </summary>
    [GraphicsXMLAttribute("Animation", true)]
    public class GraphicsAnimationBuilder : GraphicsProperties, ICloneable
    {
        public const string OBJECT_PROPERTY = "Object";
        public const string PROPERTY_PROPERTY = "Property";
        public const string START_PROPERTY = "Start";
        public const string STOP_PROPERTY = "Stop";
        public const string FROM_PROPERTY = "From";
        public const string TO_PROPERTY = "To";

        public GraphicsAnimationBuilder()
        {
            AddProperty(OBJECT_PROPERTY, "");
            AddProperty(PROPERTY_PROPERTY, "");
            AddProperty(START_PROPERTY, 0.0F);
            AddProperty(STOP_PROPERTY, 0.0F);
            AddProperty(FROM_PROPERTY, null);
            AddProperty(TO_PROPERTY, null);
        }

        public string Object
        {
            get { return (string)GetProperty(OBJECT_PROPERTY).Value; }
            set { GetProperty(OBJECT_PROPERTY).Value = value; }
        }

        public string Property
        {
            get { return (string)GetProperty(PROPERTY_PROPERTY).Value; }
            set { GetProperty(PROPERTY_PROPERTY).Value = value; }
        }

        public float Start
        {
            get { return GetPropertySingle(START_PROPERTY); }
            set { SetPropertySingle(START_PROPERTY, value); }
        }

        public float Stop
        {
            get { return GetPropertySingle(STOP_PROPERTY); }
            set { SetPropertySingle(STOP_PROPERTY, value); }
        }

        /// <summary>
        /// A value of the target property's type; read from a document it is its text until an
        /// animation is built from it.
        /// </summary>
        public object From
        {
            get { return GetProperty(FROM_PROPERTY).Value; }
            set { GetProperty(FROM_PROPERTY).Value = value; }
        }

        public object To
        {
            get { return GetProperty(TO_PROPERTY).Value; }
            set { GetProperty(TO_PROPERTY).Value = value; }
        }

        public object Clone()
        {
            return new GraphicsAnimationBuilder { Object = Object, Property = Property, Start = Start, Stop = Stop, From = From, To = To };
        }
    }

    /// <summary>
    /// A builder bound, for one timeline, to its object and property. Before its start it shows
    /// From when it is the first animation of that property, past its stop it keeps To until a
    /// later one takes over, and while it holds the property it is active.
    /// </summary>
    public class GraphicsAnimation : GraphicsProperties
    {
        private GraphicsTimeline m_Timeline;
        private string m_ObjectName;
        private string m_Property;
        private float m_Start;
        private float m_Stop;
        private object m_From;
        private object m_To;
        private GraphicsObject m_Object;
        private GraphicsProperty m_CurrentProperty;

        public GraphicsAnimation(GraphicsTimeline t, GraphicsAnimationBuilder b, GraphicsCompositionBase c)
        {
            m_Timeline = t;
            m_ObjectName = b.Object;
            m_Property = b.Property;
            m_Start = b.Start;
            m_Stop = b.Stop;
            m_From = b.From;
            m_To = b.To;
            GraphicsCompositionRenderBase root = c.GetRootComposition() as GraphicsCompositionRenderBase;
            if (root != null)
                m_Object = Array.Find(root.GetAllObjects(), o => o.Name == m_ObjectName);
            RefreshProperty();
        }

        public GraphicsProperty CurrentProperty { get { return m_CurrentProperty; } }
        public GraphicsObject CurrentObject { get { return m_Object; } }
        public string Property { get { return m_Property; } }
        public float StartPosition { get { return m_Start; } }
        public float StopPosition { get { return m_Stop; } }

        public void Begin()
        {
            RefreshProperty();
        }

        /// <summary>
        /// Leaves the end value, unless a later animation of the same property follows.
        /// </summary>
        public void Finish()
        {
            if (m_CurrentProperty != null && m_Timeline.GetNext(m_CurrentProperty, m_Start) == null)
                Apply(1);
        }

        public void Render(GraphicsTimeline t, float position)
        {
            GraphicsProperty p = m_CurrentProperty;
            if (p == null)
                return;
            if (position < m_Start)
            {
                if (t.GetPrevious(p, position) == null && t.GetNext(p, position) == this)
                    Apply(0);
            }
            else if (position <= m_Stop)
            {
                Apply(m_Stop > m_Start ? (position - m_Start) / (m_Stop - m_Start) : 1);
            }
            else if (t.GetPrevious(p, position) == this && t.Find(p, position).Length == 0)
            {
                Apply(1);
            }
        }

        public bool IsActive()
        {
            return m_CurrentProperty != null && m_CurrentProperty.CurrentChangeSource == this;
        }

        /// <summary>
        /// Finds the property on the object again; a static-only property is not animated. From
        /// and To read from a document take the property's type here.
        /// </summary>
        public void RefreshProperty()
        {
            m_CurrentProperty = m_Object == null ? null : m_Object.GetProperty(m_Property);
            if (m_CurrentProperty == null || m_CurrentProperty.StaticOnly)
            {
                m_CurrentProperty = null;
                return;
            }
            Type t = m_CurrentProperty.StaticValue == null ? null : m_CurrentProperty.StaticValue.GetType();
            if (m_From is string)
                m_From = GraphicsProperty.FromXMLString((string)m_From, t);
            if (m_To is string)
                m_To = GraphicsProperty.FromXMLString((string)m_To, t);
        }

        public void RefreshObjectName()
        {
            if (m_Object != null)
                m_ObjectName = m_Object.Name;
        }

        /// <summary>
        /// A type without an animator jumps from From to To at the end.
        /// </summary>
        private void Apply(float position)
        {
            GraphicsAnimatorAttribute a = m_To == null ? null : (GraphicsAnimatorAttribute)Attribute.GetCustomAttribute(m_To.GetType(), typeof(GraphicsAnimatorAttribute));
            object v = a != null ? a.Animate(position, m_From, m_To) : (position < 1 ? m_From : m_To);
            m_CurrentProperty.SetValue(v, this, false);
        }
    }
}
