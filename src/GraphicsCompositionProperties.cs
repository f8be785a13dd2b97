/*
 * Base for property sets that belong to a composition; their properties resolve to the composition
 * given at construction.
 */
namespace GraphicsEngine
{
	public abstract class GraphicsCompositionProperties : GraphicsProperties
    {
		protected GraphicsCompositionBase m_Composition;

		public GraphicsCompositionProperties(GraphicsCompositionBase c)
		{
			m_Composition = c;
		}

		protected override GraphicsCompositionBase GetCompositionForProperty(GraphicsProperty p)
		{
			return m_Composition;
		}
	}
}
