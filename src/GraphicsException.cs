/*
 * The engine's own exception type, carrying only a message.
 */
using System;

namespace GraphicsEngine
{
    public class GraphicsException : Exception
    {
        public GraphicsException(string message)
            : base(message)
        {
        }
    }
}
