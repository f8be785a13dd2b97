/*
 * Static helpers for converting angles between degrees and radians, mapping between output formats
 * and frame sizes, and converting a gradient angle to start and end points and back.
 */
using System;
using System.Linq;

namespace GraphicsEngine
{
    public class GraphicsHelper
    {
        

        public static float RadiansToDegrees(float radians)
        {
            // For example, π radians gives 180 degrees.
            return (float)(radians * 180F / Math.PI);
        }
        public static float DegreesToRadians(float degrees)
        {
            return ((float)((degrees * Math.PI) / 180));
        }
        public static GraphicsSize GetSizeFromFormat(GraphicsFormat fmt)
        {
            // The format is matched by the text of its enum name. A name containing neither HD1080
            // nor UHD2160 falls back to 1280 by 720.
            if (fmt.ToString().Contains("HD1080"))
            {
                return new GraphicsSize(1920, 1080);
            }
            else if (fmt.ToString().Contains("UHD2160"))
            {
                return new GraphicsSize(3840, 2160);
            }
            else
            {
                return new GraphicsSize(1280, 720);
            }
        }
        public static GraphicsFormat GetFormatFromSize(GraphicsSize sz)
        {
            // Only the height is checked: 720 gives HD720, 2160 gives UHD2160, and any other
            // height gives HD1080. For example, 1280 by 1080 maps to HD1080.
            switch (sz.Height)
            {
                case 720:
                    return GraphicsFormat.HD720;
                case 2160:
                    return GraphicsFormat.UHD2160;
                default:
                    return GraphicsFormat.HD1080;

            }
        }

        public static float MinSingle(float inp, float min)
        {
            // NaN has to be caught first, because every comparison with NaN is false and NaN would
            // otherwise be returned.
            if (float.IsNaN(inp)) return min;
            if (inp < min) return min;
            return inp;
        }

        public static float[] AngleToPoints(float angle)
        {
            // Returns start and end points inside the unit square. At angle 0: x is √2 ≈ 1.414 and
            // y is 0, so xh is 0.207 and yh stays 0. That gives x0 = -0.207 and x1 = 1.207, which
            // clipping moves to the result (0, 0, 1, 0).
            float radAngle = DegreesToRadians(angle);
            
            float x = (float)(Math.Cos(radAngle) * Math.Sqrt(2));
            float y = (float)(Math.Sin(radAngle) * Math.Sqrt(2));
            float xh = x / 2;
            float yh = y / 2;
            // The half-unit shift applies only to a non-zero component, so an axis the line does
            // not move along stays at 0.
            if (xh != 0) xh -= 0.5F;
            if (yh != 0) yh -= 0.5F;

            float x0 = 0 - xh;
            float y0 = 0 - yh;
            float x1 = x - xh;
            float y1 = y - yh;

            // The slope angle is reduced modulo 180 because the tangent repeats every 180 degrees.
            float r = DegreesToRadians(angle % 180);

            // Each endpoint is slid along the line into the range 0 to 1 on x first, and the y
            // checks below then do the same on y.
            if (x0 < 0)
            {
                float y2 = (float)(y0 - (Math.Tan(r) * x0));
                x0 = 0;
                y0 = y2;
            }
            if (x0 > 1)
            {
                float y2 = (float)(y0 + (Math.Tan(r) * (1 - x0)));
                x0 = 1;
                y0 = y2;
            }

            if (x1 < 0)
            {
                float y2 = (float)(y1 - (Math.Tan(r) * x1));
                x1 = 0;
                y1 = y2;
            }
            if (x1 > 1)
            {
                float y2 = (float)(y1 + (Math.Tan(r) * (1 - x1)));
                x1 = 1;
                y1 = y2;
            }

            if (y0 < 0)
            {
                float x2 = (float)(x0 - (y0 / Math.Tan(r)));
                y0 = 0;
                x0 = x2;
            }
            if (y0 > 1)
            {
                float x2 = (float)(x0 + ((1 - y0) / Math.Tan(r)));
                y0 = 1;
                x0 = x2;
            }

            if (y1 < 0)
            {
                float x2 = (float)(x1 - (y1 / Math.Tan(r)));
                y1 = 0;
                x1 = x2;
            }
            if (y1 > 1)
            {
                float x2 = (float)(x1 + ((1 - y1) / Math.Tan(r)));
                y1 = 1;
                x1 = x2;
            }

            return new float[] { x0, y0, x1, y1 };
        }

        static float Clamp(float input)
        {
            // Limits input to the range 0 to 1. NaN passes through unchanged because both
            // comparisons are false.
            if (input < 0) return 0;
            if (input > 1) return 1;
            return input;
        }
        public static float[] AngleToPoints(float angle, float w, float h)
        {
            float radAngle = DegreesToRadians(angle);
            // wm is the squared diagonal, so the line spans the box's full diagonal length. For w
            // = 3 and h = 4 at angle 0, x is 5, xh is 1, and the result is (-1, 0, 4, 0), with no
            // clipping.
            float wm = (float)(Math.Pow(w, 2) + Math.Pow(h, 2));
            float x = (float)(Math.Cos(radAngle) * Math.Sqrt(wm));
            float y = (float)(Math.Sin(radAngle) * Math.Sqrt(wm));

            // center -> origin
            float xh = x / 2;
            float yh = y / 2;
            if (xh != 0) xh -= w / 2;
            if (yh != 0) yh -= h / 2;

            float x0 = 0 - xh;
            float y0 = 0 - yh;
            float x1 = x - xh;
            float y1 = y - yh;

            return new float[] { x0, y0, x1, y1 };
        }

        public static float PointsToAngle(float x0, float y0, float x1, float y1)
        {
            float yd = y1 - y0;
            float xd = x1 - x0;

            // 0 to 360
            float r = RadiansToDegrees((float)Math.Atan2(yd, xd));
            // Atan2 gives -180 to 180 degrees, and the shift moves this into 0 to 360. For
            // example, a line from (0, 0) to (0, -1) gives -90, which becomes 270.
            if (r < 0) r = r + 360;
            return r;
        }
    }
}
