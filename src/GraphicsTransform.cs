/*
 * Describes a transform as four vector properties, Pan, Rotate, RotateOrigin and Scale, plus an
 * owner scale and a center offset kept outside the property store. Each per-axis accessor reads a
 * whole vector, changes one component and writes the vector back through its vector property.
 * Rotation is stored in radians and exposed per axis in degrees. CreateResource copies all six
 * values into a GraphicsTransformProperties and has the composition's device build the resource.
 * GraphicsType pairs a type with its XML attribute for UI lists and creates instances through a
 * one-parameter constructor.
 */
using System;
using System.ComponentModel;
using System.Reflection;


namespace GraphicsEngine {
	[GraphicsXMLAttribute("Transform", true)]
	public class GraphicsTransform : GraphicsResourceProperties {
		public const string SCALE_PROPERTY = "Scale";
		public const string PAN_PROPERTY = "Pan";
		public const string ROTATE_PROPERTY = "Rotate";
		public const string ROTATE_ORIGIN_PROPERTY = "RotateOrigin";
		protected GraphicsVector m_OwnerScale;

		protected GraphicsVector m_CenterOffset;

		/// <summary>
		/// Writes the whole vector back so the change goes through SetPropertyVector, the same as
		/// setting Pan.
		/// </summary>
		public float PanX {
			set	{
				GraphicsVector p = Pan;
				p.X = value;
				Pan = p;
			}
			get { return Pan.X; }
		}

		public float PanY {
			set	{
				GraphicsVector p = Pan;
				p.Y = value;
				Pan = p;
			}
			get { return Pan.Y; }
		}

		public float PanZ {
			set	{
				GraphicsVector p = Pan;
				p.Z = value;
				Pan = p;
			}
			get { return Pan.Z; }
		}

		/// <summary>
		/// Takes degrees and stores radians, so setting 180 stores about π. The getter converts
		/// back to degrees.
		/// </summary>
		public float RotateX {
			set	{
				GraphicsVector p = Rotate;
				p.X = GraphicsHelper.DegreesToRadians(value);
				Rotate = p;
			}
			get { return GraphicsHelper.RadiansToDegrees(Rotate.X); }
		}

		public float RotateY {
			set	{
				GraphicsVector p = Rotate;
				p.Y = GraphicsHelper.DegreesToRadians(value);
				Rotate = p;
			}
			get { return GraphicsHelper.RadiansToDegrees(Rotate.Y); }
		}

		public float RotateZ {
			set	{
				GraphicsVector p = Rotate;
				p.Z = GraphicsHelper.DegreesToRadians(value);
				Rotate = p;
			}
			get { return GraphicsHelper.RadiansToDegrees(Rotate.Z); }
		}

		public float ScaleX {
			set	{
				GraphicsVector p = Scale;
				p.X = value;
				Scale = p;
			}
			get { return Scale.X; }
		}

		public float ScaleY {
			set	{
				GraphicsVector p = Scale;
				p.Y = value;
				Scale = p;
			}
			get { return Scale.Y; }
		}
		public float ScaleZ {
			set	{
				GraphicsVector p = Scale;
				p.Z = value;
				Scale = p;
			}
			get { return Scale.Z;}
		}



		public float RotateOriginX {
			set	{
				GraphicsVector p = RotateOrigin;
				p.X = value;
				RotateOrigin = p;
			}
			get { return RotateOrigin.X; }
		}

		public float RotateOriginY {
			set	{
				GraphicsVector p = RotateOrigin;
				p.Y = value;
				RotateOrigin = p;
			}
			get { return RotateOrigin.Y; }
		}
		public float RotateOriginZ {
			set	{
				GraphicsVector p = RotateOrigin;
				p.Z = value;
				RotateOrigin = p;
			}
			get { return RotateOrigin.Z; }
		}



		[Browsable(false)]
		public GraphicsVector Pan {
			get { return GetPropertyVector(PAN_PROPERTY); }

			set { SetPropertyVector(PAN_PROPERTY, value); }
		}

		[Browsable(false)]
		public GraphicsVector Rotate {
			get { return GetPropertyVector(ROTATE_PROPERTY); }

			set { SetPropertyVector(ROTATE_PROPERTY, value); }
		}

		[Browsable(false)]
		public GraphicsVector RotateOrigin {
			get { return GetPropertyVector(ROTATE_ORIGIN_PROPERTY); }

			set { SetPropertyVector(ROTATE_ORIGIN_PROPERTY, value); }
		}

		[Browsable(false)]
		public GraphicsVector Scale {
			get { return GetPropertyVector(SCALE_PROPERTY); }

			set { SetPropertyVector(SCALE_PROPERTY, value); }
		}
		/// <summary>
		/// Values are read at the moment this is called. Changes to the owner scale or center
		/// offset reach the resource through the Invalidate calls in their setters.
		/// </summary>
		protected override GraphicsResource CreateResource() {
			GraphicsTransformProperties p = new GraphicsTransformProperties();
			p.Scale = Scale;
			p.OwnerScale = m_OwnerScale;
			p.Pan = Pan;
			p.Rotate = Rotate;
			p.RotateOrigin = RotateOrigin;
			p.CenterOffset = m_CenterOffset;
			return m_Composition.Device.CreateTransform(p);
		}

		/// <summary>
		/// Copies only the four vector properties. The clone's owner scale and center offset keep
		/// the constructor defaults (1,1,1) and (0,0,0).
		/// </summary>
		public override object Clone() {
			GraphicsTransform clone = new GraphicsTransform(m_Composition);
			clone.Pan = Pan;
			clone.Scale = Scale;
			clone.RotateOrigin = RotateOrigin;
			clone.Rotate = Rotate;
			return clone;
		}

		/// <summary>
		/// Defaults are unit scale, zero pan and rotation, and a rotation origin of (0,0,-1).
		/// </summary>
		public GraphicsTransform(GraphicsCompositionBase c) : base(c) {
			m_OwnerScale = new GraphicsVector(1, 1, 1);
			m_CenterOffset = new GraphicsVector(0, 0, 0);
			AddProperty(SCALE_PROPERTY, new GraphicsVector(1, 1, 1));
			AddProperty(PAN_PROPERTY, GraphicsVector.Zero);
			AddProperty(ROTATE_PROPERTY, GraphicsVector.Zero);
			AddProperty(ROTATE_ORIGIN_PROPERTY, new GraphicsVector(0, 0, -1));

		}

		/// <summary>
		/// Calls Invalidate only when the value differs, so repeated equal values trigger nothing.
		/// </summary>
		public void SetOwnerScale(GraphicsVector scale) {
			if (m_OwnerScale != scale) {
				m_OwnerScale = scale;
				Invalidate();
			}
		}

		/// <summary>
		/// Same rule as SetOwnerScale: Invalidate runs only on a real change.
		/// </summary>
		public void SetCenterOffset(GraphicsVector offset) {
			if (m_CenterOffset != offset) {
				m_CenterOffset = offset;
				Invalidate();
			}
		}
		public override string ToString() {
			GraphicsVector p = Pan;
			GraphicsVector s = Scale;
			GraphicsVector r = Rotate;
			// Rotation is printed in degrees through the wrappers; the rotate origin is not printed.
			return "{PanX=" + p.X + ",PanY=" + p.Y + ",PanZ=" + p.Z + ",ScaleX=" + s.X + ",ScaleY=" + s.Y + ",ScaleZ=" + s.Z + ",RotateX=" + RotateX + ",RotateY=" + RotateY + ",RotateZ=" + RotateZ + "}";
		}
	}

	public class GraphicsTransformResource : GraphicsResource {
		/// <summary>
		/// The base projection ignores vp and returns a rectangle of size sz at the origin.
		/// Subclasses can override it.
		/// </summary>
		public virtual GraphicsRectangleF ProjectRectangle(GraphicsSize vp, GraphicsSize sz) {
			return new GraphicsRectangleF(0, 0, sz.Width, sz.Height);
		}

		public GraphicsTransformResource() {
		}
	}

    // Helper class for UI description.
	public class GraphicsType {
		public string DisplayName {
			get { return m_Attribute.TypeName; }
		}

        public bool EditorVisible {
            get { return m_Attribute.EditorVisible; }
        }

		public GraphicsXMLAttribute Attribute {
			get { return m_Attribute; }
		}

		public GraphicsType(Type t, GraphicsXMLAttribute a) {
			m_Type = t;
			m_Attribute = a;
		}
		/// <summary>
		/// Picks the first constructor with exactly one parameter whose type's simple name equals
		/// that of GraphicsCompositionBase, and invokes it with c. Returns null if there is none,
		/// and the cast throws if the created object is not a GraphicsObject.
		/// </summary>
		public GraphicsObject CreateObject(GraphicsCompositionBase c) {
			var cons = m_Type.GetConstructors();
			foreach (ConstructorInfo con in cons) {
				var parms = con.GetParameters();
				if (parms.Length == 1)
					if (string.Equals(parms[0].ParameterType.Name, typeof(GraphicsCompositionBase).Name)) {
						return (GraphicsObject)con.Invoke(new object[] { c });
					}
			}
			return null;
		}

		private GraphicsXMLAttribute m_Attribute;
		private Type m_Type;
	}
}
