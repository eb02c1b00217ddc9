// Stand-in for the outside ShaderEffectLibrary (WPF pixel-shader effects), which no registry
// serves and whose shaders can't be compiled here. Plain ShaderEffect subclasses with only the
// members PhotoLib's Filter.cs uses; they carry no pixel shader, so they draw nothing of their own.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ShaderEffectLibrary
{
    public class MonochromeEffect : ShaderEffect
    {
    }

    public class ColorToneEffect : ShaderEffect
    {
        public static readonly DependencyProperty LightColorProperty = DependencyProperty.Register("LightColor", typeof(Color), typeof(ColorToneEffect));
        public static readonly DependencyProperty DarkColorProperty = DependencyProperty.Register("DarkColor", typeof(Color), typeof(ColorToneEffect));

        public Color LightColor
        {
            get { return (Color)GetValue(LightColorProperty); }
            set { SetValue(LightColorProperty, value); }
        }

        public Color DarkColor
        {
            get { return (Color)GetValue(DarkColorProperty); }
            set { SetValue(DarkColorProperty, value); }
        }
    }
}
