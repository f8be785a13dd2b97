/*
 * Declares GraphicsLock, an empty public class with no members.
 */
namespace GraphicsEngine
{
    public class GraphicsLock
    {
    }
}
