using System.Drawing;
using System.Drawing.Imaging;

namespace TELTANEX.VALRIBEX.Utils
{
    public static class ColorHelper
    {
        const int high = 235;
        const int low = 20;

        /// <summary>
        /// Lighten or darken the passed in color by the given intensity.
        /// </summary>
        /// <param name="color">Color to adjust.</param>
        /// <param name="intensity">Amount to boost matrix with</param>
        /// <returns>Final status color.</returns>
        public static Color ModifyColor(Color color, float intensity)
        {
            float change = (1.0f + intensity);          // Percent to lighten or darken.
            ColorMatrix cm = new ColorMatrix(new float[][] {
                                               new float[] {change,0,0,0,0},  
                                               new float[] {0,change,0,0,0},
                                               new float[] {0,0,change,0,0}, 
                                               new float[] {0,0,0,1,0},
                                               new float[] {0,0,0,0,1}
                                             });

            // Fix gains in any channel with value of zero
            if (IsPureColor(color))
                return ModifyPureColor(color, intensity);

            // Non-zero gains can be multiplied.
            return MultiplyColorMatrix(color, cm);
        }

        static Color ModifyPureColor(Color color, float intensity)
        {
            if (intensity > 0)
            {
                return Color.FromArgb(
                    (color.R < low) ? (int)(intensity * 255) : color.R,
                    (color.G < low) ? (int)(intensity * 255) : color.G,
                    (color.B < low) ? (int)(intensity * 255) : color.B
                    );
            }
            else
            {
                intensity += 1;
                return Color.FromArgb(
                    (color.R > high) ? ((int)(intensity * color.R)) : color.R,
                    (color.G > high) ? ((int)(intensity * color.G)) : color.G,
                    (color.B > high) ? ((int)(intensity * color.B)) : color.B
                    );
            }
        }

        static Color MultiplyColorMatrix(Color c, ColorMatrix cm)
        {
            float r = cm[0, 0] * c.R + cm[1, 0] * c.R + cm[2, 0] * c.R + cm[3, 0] * c.R + cm[4, 0] * c.R;
            float g = cm[0, 1] * c.G + cm[1, 1] * c.G + cm[2, 1] * c.G + cm[3, 1] * c.G + cm[4, 1] * c.G;
            float b = cm[0, 2] * c.B + cm[1, 2] * c.B + cm[2, 2] * c.B + cm[3, 2] * c.B + cm[4, 2] * c.B;
            float a = cm[0, 3] * c.A + cm[1, 3] * c.A + cm[2, 3] * c.A + cm[3, 3] * c.A + cm[4, 3] * c.A;

            if (r > 255)
                r = 255;
            if (g > 255)
                g = 255;
            if (b > 255)
                b = 255;

            return Color.FromArgb((int)a, (int)r, (int)g, (int)b);
        }

        static bool IsPureColor(Color color)
        {
            if ((color.R > high && color.G < low && color.B < low) ||
                (color.R < low && color.G > high && color.B < low) ||
                (color.R < low && color.G < low && color.B > high) ||
                (color.R > high && color.G > high && color.B < low) ||
                (color.R > high && color.G < low && color.B > high) ||
                (color.R < low && color.G > high && color.B > high))
                return true;

            return false;
        }
    }
}
