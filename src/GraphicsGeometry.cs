/*
 * Describes a mesh as a property-backed resource. A custom vertex description is used if one is
 * set; otherwise Type chooses a built-in shape. CreateResource turns either choice into a vertex
 * buffer on the composition's device.
 */
using System;

namespace GraphicsEngine
{
    [GraphicsXMLAttribute("Geometry", true)]
    public class GraphicsGeometry : GraphicsResourceProperties
    {
        public GraphicsVertexDescription CustomVertexDescription
        {
            get { return m_CustomVertexDescription; }
            // The description is a plain field rather than a property entry, so the setter calls
            // Invalidate itself.
            set { 
                m_CustomVertexDescription = value;
                Invalidate();
            }   
        }
        
        public GraphicsGeometryType Type
        {
            get { return (GraphicsGeometryType)Convert.ToInt32(GetProperty(TYPE_PROPERTY).Value); }
            set { GetProperty(TYPE_PROPERTY).Value = value; }
        }

        public const string TYPE_PROPERTY = "Type";

        private GraphicsVertexDescription m_CustomVertexDescription;

        public GraphicsGeometry(GraphicsCompositionBase c) : base(c)
        {
            AddProperty(TYPE_PROPERTY, GraphicsGeometryType.Plane);
        }

        protected override GraphicsResource CreateResource()
        {
            // A custom description takes precedence over Type. The default branch covers Plane and
            // any value that is not listed.
            if (m_CustomVertexDescription != null)
            {
                return m_Composition.Device.CreateVertexBuffer(m_CustomVertexDescription);
            }
            else
            {
                switch (Type)
                {
                    case GraphicsGeometryType.Cube:
                        return m_Composition.Device.CreateVertexBuffer(GraphicsVertexBufferResource.CreateCube());
                    case GraphicsGeometryType.Triangle:
                        return m_Composition.Device.CreateVertexBuffer(GraphicsVertexBufferResource.CreateTriangle());
                    default:
                        return m_Composition.Device.CreateVertexBuffer(GraphicsVertexBufferResource.CreatePlane());

                }
            }
        }

        public override object Clone()
        {
            // Builds a new geometry on the same composition and copies Type.
            return new GraphicsGeometry(m_Composition)
            {
                Type = Type
            };
        }

        public override string ToString()
        {
            // Gives the geometry type's name, for example "Plane" for a newly constructed
            // geometry.
            return Type.ToString();
        }
    }
}
