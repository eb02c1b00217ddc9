using System;
using System.Collections.Generic;
using System.Drawing;
using SmartPaletteQuantizer.ColorCaches.Common;

namespace SmartPaletteQuantizer.Helpers
{
    public static class ColorModelHelper
    {
        // sRGB in XYZ, reference white D65, scaled to 100
        private const double WhiteX = 95.047, WhiteY = 100.0, WhiteZ = 108.883;

        /// <summary>
        /// The colour's three components in the given model.
        /// </summary>
        public static double[] GetColorComponents(Color color, ColorModel model)
        {
            switch (model)
            {
                case ColorModel.HueSaturationBrightness:
                    return new double[] { color.GetHue(), color.GetSaturation(), color.GetBrightness() };
                case ColorModel.XYZ:
                    return ToXYZ(color);
                case ColorModel.LabColorSpace:
                    double[] xyz = ToXYZ(color);
                    double fx = LabF(xyz[0] / WhiteX), fy = LabF(xyz[1] / WhiteY), fz = LabF(xyz[2] / WhiteZ);
                    return new[] { 116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz) };
                default:
                    return new double[] { color.R, color.G, color.B };
            }
        }

        /// <summary>
        /// The index of the palette colour nearest to color, measured in the model's components.
        /// </summary>
        public static int GetEuclideanDistance(Color color, ColorModel colorModel, IList<Color> palette)
        {
            double[] components = GetColorComponents(color, colorModel);
            int result = 0;
            double leastDistance = double.MaxValue;
            for (int index = 0; index < palette.Count; index++)
            {
                double distance = GetSquaredDistance(components, GetColorComponents(palette[index], colorModel));
                if (distance < leastDistance)
                {
                    leastDistance = distance;
                    result = index;
                }
            }
            return result;
        }

        /// <summary>
        /// The squared Euclidean distance between two colours' components.
        /// </summary>
        public static double GetSquaredDistance(double[] components, double[] other)
        {
            double distance = 0;
            for (int i = 0; i < 3; i++)
            {
                distance += (components[i] - other[i]) * (components[i] - other[i]);
            }
            return distance;
        }

        private static double[] ToXYZ(Color color)
        {
            double r = Linear(color.R), g = Linear(color.G), b = Linear(color.B);
            return new[]
            {
                (r * 0.4124 + g * 0.3576 + b * 0.1805) * 100,
                (r * 0.2126 + g * 0.7152 + b * 0.0722) * 100,
                (r * 0.0193 + g * 0.1192 + b * 0.9505) * 100
            };
        }

        private static double Linear(byte channel)
        {
            double c = channel / 255.0;
            return c > 0.04045 ? Math.Pow((c + 0.055) / 1.055, 2.4) : c / 12.92;
        }

        private static double LabF(double t)
        {
            return t > 0.008856 ? Math.Pow(t, 1.0 / 3) : 7.787 * t + 16.0 / 116;
        }
    }
}
