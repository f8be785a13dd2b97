/*
 * Plain settings for a generated bitmap: its generator type, size and value string.
 */
using System;

namespace GraphicsEngine
{
    public class GraphicsBitmapGeneratorProperties
    {
        public GraphicsBitmapGeneratorType Type;
        public GraphicsSize Size;
        public string Value;
    }
}
