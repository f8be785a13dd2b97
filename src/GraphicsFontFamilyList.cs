/*
 * Holds the device's font family names and lazily renders a preview tile for each one into two
 * caches: black text on white, and white text on black. EnsureRender runs RenderCache once through
 * the dispatcher. RenderCache calls Initialize, which creates a composition and one shared render
 * target ITEM_HEIGHT tall, then draws each name into that target and copies the result into a new
 * surface. GetSurface and GetSurfaceInverted index these caches by a name's position in
 * FontFamilyNames, so EnsureRender has to run before they are used. Disposal releases the tiles,
 * the composition and the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GraphicsEngine
{
    public class GraphicsFontFamilyList : GraphicsBase
    {
        /// <summary>
        /// Names are kept in the order the device returned them. Index i here matches index i in
        /// both caches.
        /// </summary>
        private List<string> m_Fonts = new List<string>();
        private GraphicsCompositionRenderBase m_Composition;

        private GraphicsDevice m_Device;

        /// <summary>
        /// Tile height in pixels, used both for the render target and for the text layout box.
        /// </summary>
        public const float ITEM_HEIGHT = 30;
        /// <summary>
        /// Offset in pixels of the drawn text from the tile's top-left corner.
        /// </summary>
        const float PADDING = 4;
        GraphicsSurface m_RenderTarget;
        GraphicsSize m_Size;
        /// <summary>
        /// m_Cache[i] holds m_Fonts[i] drawn black on white, and m_CacheInv[i] holds the same name
        /// drawn white on black.
        /// </summary>
        private List<GraphicsSurface> m_Cache = new List<GraphicsSurface>();
        private List<GraphicsSurface> m_CacheInv = new List<GraphicsSurface>();

        /// <summary>
        /// Set by EnsureRender so that the caches are filled only once.
        /// </summary>
        bool m_Rendered = false;

        public int Count
        {
            get { return m_Fonts.Count; }
        }

        public string[] FontFamilyNames
        {
            get { return m_Fonts.ToArray(); }
        }

        /// <summary>
        /// The list keeps this device and disposes of it along with itself. The names are read
        /// once, here, and never refreshed.
        /// </summary>
        public GraphicsFontFamilyList(GraphicsDevice dev, GraphicsSize sz)
        {
            m_Device = dev;
            m_Size = sz;

            string[] fonts = m_Device.GetFontFamilyNames();
            foreach (var item in fonts)
            {
                m_Fonts.Add(item);
            }
        }

        public GraphicsSurface GetSurface(int position)
        {
            // A List indexer throws ArgumentOutOfRangeException for a bad position. That includes
            // every position while the cache is still empty before EnsureRender.
            return m_Cache[position];
        }

        public GraphicsSurface GetSurfaceInverted(int position)
        {
            return m_CacheInv[position];
        }

        public void EnsureRender()
        {
            if (!m_Rendered)
            {
                // The flag is set once Invoke returns, so later calls skip rendering.
                GraphicsDispatcher.Current.Invoke(cb =>
                {
                    RenderCache();
                });
                m_Rendered = true;
            }
        }

        private void RenderCache()
        {
           
            Initialize();

            GraphicsContext ctx = m_Device.GetContext();
            // Each tile is a Read-type surface the same size as the render target. Copying into
            // tiles lets one render target serve every name.
            GraphicsSurfaceProperties props = default(GraphicsSurfaceProperties);
            props.Size = m_RenderTarget.Size;
            props.Type = GraphicsSurfaceType.Read;

            using (GraphicsBrush gbFont = new GraphicsBrush(m_Composition))
            {
                using (GraphicsStrokeStyle ss = new GraphicsStrokeStyle(m_Composition))
                {
                    using (GraphicsBrush solidBrush = new GraphicsBrush(m_Composition))
                    {
                        solidBrush.Type = GraphicsBrushType.Color;
                        // One text-properties object serves every name, and only FontFamily
                        // changes per pass. Text starts as Arial 18, laid out across the target's
                        // width and ITEM_HEIGHT. solidBrush's Color is switched before each
                        // CreateText call.
                        GraphicsTextProperties tp = new GraphicsTextProperties("Arial", 18, GraphicsFontWeight.Regular, GraphicsFontStyle.Normal, gbFont, ss, 0, solidBrush, m_RenderTarget.Size.Width, ITEM_HEIGHT);
                        tp.IgnoreOverhang = true;
                        for (int i = 0; i <= m_Fonts.Count - 1; i++)
                        {
                            // The family name is both the font used and the text drawn, so each
                            // tile shows the name in its own face.
                            string szFamilyName = tp.FontFamily = m_Fonts[i];

                            solidBrush.Color = ColorF.Black;
                            using (GraphicsText txt = m_Device.CreateText(tp))
                            {
                                txt.Text = szFamilyName;
                                GraphicsSurface d = m_Device.CreateSurface(props);

                                // The shared target is cleared, drawn at (PADDING, PADDING) and
                                // then copied out. The copy follows EndRender, once drawing for
                                // this name is complete.
                                ctx.Clear(m_RenderTarget, ColorF.White);
                                ctx.BeginRender(m_RenderTarget);
                                ctx.DrawText(txt, PADDING, PADDING);
                                ctx.EndRender();

                                ctx.CopySurface(m_RenderTarget, d);
                                m_Cache.Add(d);
                            }

                            // The second pass draws the same name white on black into m_CacheInv,
                            // so both caches grow by one per family and stay aligned.
                            solidBrush.Color = ColorF.White;
                            using (GraphicsText txt = m_Device.CreateText(tp))
                            {
                                txt.Text = szFamilyName;
                                GraphicsSurface d = m_Device.CreateSurface(props);

                                ctx.Clear(m_RenderTarget, ColorF.Black);
                                ctx.BeginRender(m_RenderTarget);
                                ctx.DrawText(txt, PADDING, PADDING);
                                ctx.EndRender();

                                ctx.CopySurface(m_RenderTarget, d);
                                m_CacheInv.Add(d);
                            }

                        }
                    }
                }
            }
        }
        

        private void Initialize()
        {
            // Runs only on the first call. The composition it creates also owns the brushes and
            // stroke style used in RenderCache.
            if (object.ReferenceEquals(m_Composition, null))
            {
                m_Composition = new GraphicsComposition(m_Device, m_Size);

                GraphicsSurfaceProperties props = default(GraphicsSurfaceProperties);
                props.Type = GraphicsSurfaceType.RenderTarget;
                // The width comes from the requested size and the height from ITEM_HEIGHT. For
                // example, a size of 400 by 600 gives a 400 by 30 target.
                props.Size = new GraphicsSize(m_Size.Width, (int)ITEM_HEIGHT);

                m_RenderTarget = m_Device.CreateSurface(props);
            }
        }

        protected override void DisposeInternal()
        {
            // The render target and all tiles are released first, then the composition, and the
            // device last, because the others were created from it.
            if (!object.ReferenceEquals(m_RenderTarget, null))
            {
                m_RenderTarget.Dispose();
                m_RenderTarget = null;
            }
            if (!object.ReferenceEquals(m_Cache, null))
            {
                foreach (var item in m_Cache)
                {
                    item.Dispose();
                }
                // Setting each list to null makes a repeated dispose skip that block.
                m_Cache = null;
            }
            if (!object.ReferenceEquals(m_CacheInv, null))
            {
                foreach (var item in m_CacheInv)
                {
                    item.Dispose();
                }
                m_CacheInv = null;
            }

            if (!object.ReferenceEquals(m_Composition, null))
            {
                m_Composition.Dispose();
                m_Composition = null;
            }
            if (!object.ReferenceEquals(m_Device, null))
            {
                m_Device.Dispose();
                m_Device = null;
            }

            base.DisposeInternal();
        }


    }
}
