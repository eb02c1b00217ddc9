/*
 * Two EffectBase subclasses pass the base a label string and build their WPF Effect in CreateSelf:
 * a monochrome shader, and a tone running from saddle brown to white.
 */
using System.Windows.Media.Effects;
using System.Windows.Media;
using ShaderEffectLibrary;

namespace PhotoLib
{
    public class EffectBlackAndWhite : EffectBase
    {
        public EffectBlackAndWhite() : base("BW") { }
        protected override Effect CreateSelf()
        {
             return new MonochromeEffect();
        }
    }
    public class EffectSepia : EffectBase
    {
        public EffectSepia() : base("Sepia") { }
        protected override Effect CreateSelf()
        {
            return new ColorToneEffect()
            {
                LightColor = Colors.White,
                DarkColor = Colors.SaddleBrown
            };
        }
    }
}
