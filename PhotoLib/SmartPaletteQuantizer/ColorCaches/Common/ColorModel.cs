/*
 * Colour spaces a colour cache can work in; the two hue-based names share one value.
 */
namespace SmartPaletteQuantizer.ColorCaches.Common
{
    public enum ColorModel
    {
        RedGreenBlue,
        HueSaturationBrightness, HueSaturationLuminance = HueSaturationBrightness,
        LabColorSpace,
        XYZ
    }
}
