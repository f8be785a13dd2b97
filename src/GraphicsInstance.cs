/*
 * Owns one composition built from a document, renders it into a composition target and hands
 * finished frames to a list of destinations. Render ticks the composition clock and renders its
 * objects. Compose redraws only when the composition reports an invalidation, and it sets
 * m_Invalidated. Present then passes the target to each destination and clears that flag, or, on a
 * pass with no new frame, delivers a pending timeline-completed notice. Device objects are created
 * on and disposed through GraphicsDispatcher.Current, and the destination list is guarded by
 * locking the list itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GraphicsEngine
{
    public class GraphicsInstance : GraphicsBase
    {
        /// <summary>
        /// Always assign through the m_Composition property rather than this field, so the
        /// TimelinesCompleted handler moves with the composition.
        /// </summary>
        [AccessedThroughProperty("m_Composition")]
        private GraphicsComposition _m_Composition;
        [AccessedThroughProperty("m_WindowDestination")]
        private GraphicsSwapChainDestination _m_WindowDestination;
        private GraphicsObject m_Grid;
        /// <summary>
        /// Z is the zoom factor, which SetPanZoom keeps above zero; construction starts at (0, 0,
        /// 1).
        /// </summary>
        private GraphicsVector m_PanZoom;
        
        private GraphicsDocument m_Document;
        private GraphicsFactory m_Factory;
        private GraphicsContext m_Context;
        private GraphicsRenderTarget m_CompositionTarget;
        private List<GraphicsDestination> m_Destinations;
        /// <summary>
        /// Set by Compose when it draws and cleared by Present once the frame has been forwarded.
        /// </summary>
        private bool m_Invalidated;
        private GraphicsObject m_SafeAreas;
        private bool m_GridVisible;
        private bool m_SafeAreasVisible;
        /// <summary>
        /// Raised from the composition's TimelinesCompleted event and consumed by Present only on a
        /// pass that has no new frame to forward.
        /// </summary>
        private bool m_PendingTimelineCompleted;
        
        /// <summary>
        /// The setter unhooks the handler from the old composition before swapping and hooks the
        /// new one, so a replaced composition stops raising into this instance; Synchronized
        /// serialises concurrent sets on this object.
        /// </summary>
        public virtual GraphicsComposition m_Composition
        {
            get { return _m_Composition; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // A new delegate is built on each call, but removal still matches because delegate
                // equality compares the target and the method.
                GraphicsComposition.TimelinesCompletedEventHandler evh = m_Composition_TimelinesCompleted;
                if (_m_Composition != null)
                    _m_Composition.TimelinesCompleted -= evh;
                _m_Composition = value;
                if (_m_Composition != null)
                    _m_Composition.TimelinesCompleted += evh;
            }
        }

        /// <summary>
        /// Same pattern as m_Composition: a resize of the window destination only invalidates the
        /// composition, so the next Compose redraws.
        /// </summary>
        public virtual GraphicsSwapChainDestination m_WindowDestination
        {
            get { return _m_WindowDestination; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                GraphicsSwapChainDestination.SizeChangedEventHandler evh = m_WindowDestination_SizeChanged;
                if (_m_WindowDestination != null)
                    _m_WindowDestination.SizeChanged -= evh;
                _m_WindowDestination = value;
                if (_m_WindowDestination != null)
                    _m_WindowDestination.SizeChanged += evh;
            }
        }
        
        public bool GridVisible
        {
            get { return m_GridVisible; }
            set { m_GridVisible = value; }
        }

        public bool SafeAreasVisible
        {
            get { return m_SafeAreasVisible; }
            set { m_SafeAreasVisible = value; }
        }

        public GraphicsFactory Factory { get { return m_Factory; } }
        public GraphicsVector PanZoom { get { return m_PanZoom; } }
        /// <summary>
        /// Reads the current document, which UpdateDocument can replace after construction.
        /// </summary>
        public GraphicsSize Size { get { return m_Document.Size; } }
        public GraphicsComposition Composition { get { return m_Composition; } }
        public GraphicsRenderTarget Target { get { return m_CompositionTarget; } }
        public GraphicsDocument Document { get { return m_Document; } }
        
        /// <summary>
        /// The size is read before the dispatcher call, and the grid and safe-area objects are
        /// sized to it inside that call along with the composition, context and target.
        /// </summary>
        internal GraphicsInstance(GraphicsFactory f, GraphicsDocument d)
        {
            m_PanZoom = new GraphicsVector(0f, 0f, 1f);
            m_Destinations = new List<GraphicsDestination>();
            m_Invalidated = false;
            m_GridVisible = false;
            m_SafeAreasVisible = false;
            m_PendingTimelineCompleted = false;

            m_Factory = f;
            m_Document = d;
            AddDisp(m_Document);

            GraphicsSize sz = m_Document.Size;
            
            GraphicsDispatcher.Current.Invoke((a) =>
            {
                m_Composition = new GraphicsComposition(m_Factory.Device, m_Document);
                m_Context = m_Factory.Device.GetContext();
                m_CompositionTarget = m_Composition.CreateRenderTarget(GraphicsPixelFormat.BGRA);
                
                m_Grid = new GridObject(m_Composition);
                m_Grid.Width = sz.Width;
                m_Grid.Height = sz.Height;
                m_SafeAreas = new SafeAreaObject(m_Composition);
                m_SafeAreas.Width = sz.Width;
                m_SafeAreas.Height = sz.Height;
            });
            
            // RefreshZoom uses m_CompositionTarget, so it depends on the Invoke above having
            // already run its lambda.
            RefreshZoom();
            
            // Registration with the renderer comes last, once every field the render passes use
            // has been set.
            m_Factory.Renderer.AddInstance(this);
        }

        /// <summary>
        /// Only m_Document is swapped here; Size and the grid bounds in SetPanZoom read the new
        /// document from now on.
        /// </summary>
        public void UpdateDocument(GraphicsDocument d)
        {
            m_Document = d;
            m_Composition.Undo.Checkpoint();
        }

        /// <summary>
        /// A zoom of zero or less is ignored, as is an unchanged value.
        /// </summary>
        public void SetPanZoom(GraphicsVector z)
        {
            // Example: going from (0, 0, 1) to (0, 0, 0) is ignored, and so is setting (0, 0, 1)
            // again, while (10, 5, 2) is applied.
            if (m_PanZoom != z && z.Z > 0)
            {
                m_PanZoom = z;
                // The grid and safe areas always span the document from the origin to its width
                // and height with zero depth; pan and zoom are applied by the target in
                // RefreshZoom, not by these bounds.
                GraphicsCubeF gridbounds = new GraphicsCubeF(GraphicsVector.Zero, new GraphicsVector(m_Document.Width, m_Document.Height, 0f));
                m_Grid.Location = gridbounds.Location;
                m_Grid.Dimensions = gridbounds.Dimensions;

                m_SafeAreas.Location = gridbounds.Location;
                m_SafeAreas.Dimensions = gridbounds.Dimensions;
                RefreshZoom();
            }
        }

        /// <summary>
        /// Pushes the view to the target and then invalidates, so the next Compose redraws at the
        /// new pan and zoom.
        /// </summary>
        private void RefreshZoom()
        {
            m_CompositionTarget.SetPanZoom(m_PanZoom);
            Invalidate();
        }

        public void Invalidate()
        {
            m_Composition.Invalidate();
        }

        /// <summary>
        /// Besides the top composition, each LayerObject is marked for render and its nested
        /// composition is invalidated, so a full frame is redrawn rather than only changed parts.
        /// </summary>
        public void InvalidateAll()
        {
            m_Composition.Invalidate();
            GraphicsObject[] objs = m_Composition.Objects;
            foreach (GraphicsObject o in objs)
            {
                if (o is LayerObject)
                {
                    LayerObject layerObj = (LayerObject)o;
                    layerObj.Invalidate(InvalidatedType.Render);
                    layerObj.Composition.Invalidate();
                }
            }
        }
        
        /// <summary>
        /// Exceptions are logged and swallowed, so one failing frame does not stop later passes.
        /// </summary>
        internal void Render()
        {
            try
            {
                m_Composition.GetClock().Tick();
                m_Composition.RenderObjects();
            }
            catch (Exception ex)
            {
                GraphicsLogging.WriteError(ex, "GraphicsInstance.Render");
            }
        }

        /// <summary>
        /// Nothing is drawn and m_Invalidated stays unset while the composition reports
        /// InvalidatedType.None, so Present has nothing to forward.
        /// </summary>
        internal void Compose()
        {
            if (m_Composition.Invalidated != InvalidatedType.None)
            {
                try
                {
                    // Set before drawing, so if composing throws partway, Present still forwards
                    // whatever is in the target.
                    m_Invalidated = true;
                    if (m_GridVisible)
                        m_Grid.Render(m_Context);
                    if (m_SafeAreasVisible)
                        m_SafeAreas.Render(m_Context);
                    
                    // Order matters: the grid is composed first so it lies beneath the objects,
                    // and the safe areas last so they lie on top; both are rendered with m_Context
                    // beforehand.
                    m_Composition.BeginCompose(m_CompositionTarget);
                    if (m_GridVisible)
                        m_Composition.ComposeObject(m_Grid);
                    m_Composition.ComposeObjects();
                    
                    if (m_SafeAreasVisible)
                        m_Composition.ComposeObject(m_SafeAreas);
                    m_Composition.EndCompose();
                }
                catch (Exception ex)
                {
                    GraphicsLogging.WriteError(ex, "GraphicsInstance.Compose");
                }
            }
        }
        
        /// <summary>
        /// Returns true only on a pass that forwarded a frame; a timeline notice waits while new
        /// frames keep arriving and returns false when delivered.
        /// </summary>
        internal bool Present()
        {
            if (m_Invalidated)
            {
                try
                {
                    // Locking the list, as AddDestination and RemoveDestination do, keeps it from
                    // changing during the loop; an exception in one destination skips the rest for
                    // this pass.
                    lock (m_Destinations)
                    {
                        foreach (GraphicsDestination d in m_Destinations)
                        {
                            d.FrameRendered(m_CompositionTarget);
                        }
                    }
                }
                catch (Exception ex)
                {
                    GraphicsLogging.WriteError(ex, "GraphicsInstance.Present");
                }
                // Cleared even when a destination threw, so the same frame is not forwarded again.
                m_Invalidated = false;
                return true;
            }
            else if (m_PendingTimelineCompleted)
            {
                m_PendingTimelineCompleted = false;
                try
                {
                    lock (m_Destinations)
                    {
                        foreach (GraphicsDestination d in m_Destinations)
                        {
                            d.TimelineCompleted();
                        }
                    }
                }
                catch (Exception ex)
                {
                    GraphicsLogging.WriteError(ex, "GraphicsInstance.Present");
                }
            }
            return false;
        }
        
        /// <summary>
        /// Adding a destination that is already listed does nothing, so each receives a frame at
        /// most once per Present.
        /// </summary>
        public void AddDestination(GraphicsDestination d)
        {
            lock (m_Destinations)
            {
                if (!m_Destinations.Contains(d))
                    m_Destinations.Add(d);
            }
        }
        
        public void RemoveDestination(GraphicsDestination d)
        {
            lock (m_Destinations)
            {
                if (m_Destinations.Contains(d))
                    m_Destinations.Remove(d);
            }
        }
        
        /// <summary>
        /// An existing window destination is taken out of the list before it is disposed, so
        /// Present never hands a frame to a disposed one; assigning null through the property also
        /// unhooks its SizeChanged handler.
        /// </summary>
        public void SetWindowDestination(GraphicsWindow w)
        {
            GraphicsDispatcher.Current.Invoke((a) =>
            {
                if (m_WindowDestination != null)
                {
                    RemoveDestination(m_WindowDestination);
                    m_WindowDestination.Dispose();
                    m_WindowDestination = null;
                }
                m_WindowDestination = new GraphicsSwapChainDestination(m_Factory.Device, w);
                AddDestination(m_WindowDestination);
            });
        }

        /// <summary>
        /// FileMode.Create replaces any existing file; the bytes are a thumbnail at the
        /// composition's own size without the grid.
        /// </summary>
        public void SaveSnapshot(string filename)
        {
            using (var fs = new System.IO.FileStream(filename, System.IO.FileMode.Create))
            {
                byte[] data = CreateThumbnail(m_Composition.Size, false);
                fs.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Saves the visibility flags and pan/zoom, renders through a temporary scaled destination
        /// at zoom 1 with no safe areas, then restores everything in finally even if rendering
        /// throws; HideEditor is a static flag shared by every instance and is reset to false, not
        /// to its earlier value.
        /// </summary>
        public byte[] CreateThumbnail(GraphicsSize sz, bool grid)
        {
            bool oldSafeAreasVisible = SafeAreasVisible;
            bool oldGridVisible = GridVisible;
            GraphicsVector oldPanZoom = PanZoom;
            try
            {
                SafeAreasVisible = false;
                GridVisible = grid;
                SetPanZoom(new GraphicsVector(0f, 0f, 1f));
                GraphicsCompositionRenderBase.HideEditor = true;
                
                using (GraphicsScaledDestination dest = new GraphicsScaledDestination(m_Factory.Device, sz))
                {
                    AddDestination(dest);
                    try
                    {
                        InvalidateAll();
                        // The destination stays registered until GetData returns, so a Present
                        // pass in between can deliver the frame to it.
                        return dest.GetData();
                    }
                    finally
                    {
                        RemoveDestination(dest);
                    }
                }
            }
            finally
            {
                SafeAreasVisible = oldSafeAreasVisible;
                GridVisible = oldGridVisible;
                // If the saved view was already (0, 0, 1), this call is a no-op because the value
                // is unchanged.
                SetPanZoom(oldPanZoom);
                GraphicsCompositionRenderBase.HideEditor = false;
                // Forces the live view to redraw with the restored settings.
                InvalidateAll();
            }
        }

        /// <summary>
        /// The instance leaves the renderer before DisposeMTA frees the composition and target that
        /// Render, Compose and Present use.
        /// </summary>
        protected override void DisposeInternal()
        {
            m_Factory.Renderer.RemoveInstance(this);
            DisposeMTA();
            base.DisposeInternal();
        }
        
        /// <summary>
        /// On a thread where IsThreadSTA is true, the method reruns itself through the dispatcher
        /// and returns, so the disposal below runs only on a thread where it is false.
        /// </summary>
        private void DisposeMTA()
        {
            if (GraphicsDispatcher.IsThreadSTA())
            {
                GraphicsDispatcher.Current.Invoke((a) =>
                {
                    DisposeMTA();
                });
                return;
            }
            if (m_Grid != null)
                m_Grid.Dispose();
            if (m_SafeAreas != null)
                m_SafeAreas.Dispose();
            if (m_CompositionTarget != null)
            {
                m_CompositionTarget.Dispose();
                m_CompositionTarget = null;
            }
            // Setting null through the property also unhooks SizeChanged; the same holds for
            // m_Composition and TimelinesCompleted below.
            if (m_WindowDestination != null)
            {
                m_WindowDestination.Dispose();
                m_WindowDestination = null;
            }
            if (m_Composition != null)
            {
                m_Composition.Dispose();
                m_Composition = null;
            }
        }
        
        private void m_WindowDestination_SizeChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        /// <summary>
        /// Only raises a flag; Present delivers the notice to the destinations on a later pass.
        /// </summary>
        private void m_Composition_TimelinesCompleted(object sender, EventArgs e)
        {
            m_PendingTimelineCompleted = true;
        }
    }
}
