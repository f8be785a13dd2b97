/*
 * Tracks one pointer drag. Begin records the start point and an optional delay, Move returns the
 * rounded offset since the last accepted position, and End reports whether any nonzero movement
 * happened.
 */
using System;
using System.Diagnostics;

namespace GraphicsEngine
{
  // A structure that will help determining when a drag occurs
  public class GraphicsDrag
  {
    /// <summary>
    /// Delay in milliseconds applied when Begin is called with wait set.
    /// </summary>
    const int THRESHOLD_MS = 100;
		
    private bool m_Drag;
    private GraphicsVector2 m_DragLast;
    private bool m_Moved;		// moved since last begin
    private Stopwatch m_SW;
    private int m_Wait;
		
    public bool Dragging
    {
      get
      {
        return m_Drag;
      }
    }
		
    public GraphicsDrag()
    {
      m_Drag = false;
      m_Moved = false;
      m_Wait = 0;
    }
		
    public void Begin(GraphicsVector2 v, bool wait)
    {
      // Begin is ignored while a drag is already active, so the start point and timer are not
      // reset.
      if ( !m_Drag )
      {
        if ( wait )
        {
          m_Wait = THRESHOLD_MS;
        }
        else
        {
          m_Wait = 0;
        }
				
        m_SW = Stopwatch.StartNew();
        m_Drag = true;
        m_DragLast = v;
        m_Moved = false;
      }
    }
		
    public GraphicsVector2 Move(GraphicsVector2 v)
    {
      var ret = default(GraphicsVector2);
      if ( m_Drag )
      {
        // During the delay, Move returns zero and m_DragLast stays at the start, so the first move
        // after the delay carries all motion made meanwhile.
        if ( m_SW.ElapsedMilliseconds < m_Wait )
        {
          // still wait
          return GraphicsVector2.Zero;
        }
				
        // Else move
        float nx = (float)Math.Round(v.X - m_DragLast.X);
        float ny = (float)Math.Round(v.Y - m_DragLast.Y);
				
        // m_DragLast advances only when the rounded offset is nonzero. From (10,10) a move to
        // (10.4,10.2) rounds to (0,0) and is dropped, so small motions accumulate until they round
        // to a whole unit.
        if ( nx!=0 || ny!=0 )
        {
          m_Moved = true;
          m_DragLast = v;
        }
				
        ret = new GraphicsVector2(nx, ny);
      }
      return ret;
    }
		
    public bool End()
    {
      if ( m_Drag )
      {
        m_Drag = false;
        // Calling End without a drag in progress returns false.
        return m_Moved;
      }
      return false;
    }
  }
}
