/*
 * A plain value bundle holding every effect setting, passed between GraphicsEffect and the device.
 * Defaults supplies the starting values.
 */
using System;

namespace GraphicsEngine
{
    public struct GraphicsEffectProperties
    {
        public GraphicsEffectType Type;
        public float BlurAmount;
        public ColorF Color;
        public GraphicsVector2 Offset;
        public GraphicsEffectMode Mode;
        public GraphicsVector2 Angle;
        public GraphicsVector2 CenterOffset;
        public float Depth;
        /// <summary>
        /// Type is left unset here, so it keeps the enum's zero value. Angle starts at (30, 0), not
        /// zero, and Depth starts at 0.5.
        /// </summary>
        public static GraphicsEffectProperties Defaults()
        {
            return new GraphicsEffectProperties
            {
                BlurAmount = 0.0F,
                Color = ColorF.Black,
                Offset = GraphicsVector2.Zero,
                Mode = GraphicsEffectMode.Replace,
                Angle = new GraphicsVector2(30, 0),
                CenterOffset = GraphicsVector2.Zero,
                Depth = 0.5F
            };
        }
    }
}
