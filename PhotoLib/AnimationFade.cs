/*
 * Fades an element's opacity from start to end along an easing curve and blocks hit testing while
 * it runs. On completion it pins the final opacity, hides a fully transparent element and raises
 * AnimationCompleted.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace PhotoLib
{
    public class AnimationFade : AnimationBase
    {
        public AnimationFade(Storyboard sb,
            FrameworkElement fe, double start, double end, double duration)
            : base(sb, fe, start, end, duration)
        {
            // Fading in uses a quadratic ease-in, and fading out uses the exponential ease-out.
            if (start < end)
                animationCurve = PennerDoubleAnimation.Equations.QuadEaseIn;
            else
                animationCurve = PennerDoubleAnimation.Equations.ExpoEaseOut;

            // Set beginning opacity
            element.Opacity = start;
            element.IsHitTestVisible = false;

            PennerAnim = new PennerDoubleAnimation(animationCurve,
                start, end, new Duration(TimeSpan.FromMilliseconds(duration)));

            SetAnimationVars();

            dp = UIElement.OpacityProperty;
            Storyboard.SetTargetProperty(PennerAnim, new PropertyPath(dp));

            AnimSB.Children.Add(PennerAnim);
            element.BeginAnimation(dp, null);

            if (internalSB)
                AnimSB.Begin(Container, true);

        }

        protected override void Animation_Completed(object sender, EventArgs e)
        {
            base.Animation_Completed(sender, e);

            // For example, with start 1 and end 0, opacity ends at 0, so the element is hidden and
            // opacity is reset to 1, ready to show again.
            if (element.Opacity == 0)
            {
                element.Visibility = Visibility.Hidden;
                element.Opacity = start;
            }
            element.IsHitTestVisible = true;

            RaiseFinish();
        }

    }
}
