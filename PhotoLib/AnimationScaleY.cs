using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PhotoLib
{
    public class AnimationScaleY : AnimationBase
    {
        TransformGroup myTransformGroup;
        ScaleTransform scaleT;

        public AnimationScaleY(Storyboard sb,
            FrameworkElement fe, double start, double end, double duration)
            : base(sb, fe, start, end, duration)
        {
            // if there is no transform, insert a new one for us.
            if (fe.RenderTransform == Transform.Identity)
            {
                // Only an identity transform is replaced, by a group of scale at index 0 and
                // translate at index 1, the layout the move classes also use. Any other transform
                // must already have that shape.
                scaleT = new ScaleTransform(1, start);

                myTransformGroup = new TransformGroup();
                myTransformGroup.Children.Add(scaleT);
                myTransformGroup.Children.Add(new TranslateTransform(0, 0));

                element.RenderTransform = myTransformGroup;
            }

            // Insure Visibility (this will not hurt if already visible)
            if (element.Visibility == Visibility.Hidden)
            {
                element.Visibility = Visibility.Visible;
            }

            // property path gets the scaleY property in this example.
            PropertyPath propertyPath = new PropertyPath(
                        "(0).(1)[0].(2)",
                        UIElement.RenderTransformProperty,
                        TransformGroup.ChildrenProperty,
                        ScaleTransform.ScaleYProperty);

            // Set so CleanupAnimation can clear an external storyboard's animation, even though
            // the animated value is ScaleY.
            dp = UIElement.RenderTransformProperty;

            PennerAnim = new PennerDoubleAnimation(animationCurve, 
                start, end, new Duration(TimeSpan.FromMilliseconds(duration)));

            SetAnimationVars();

            // RenderTransform, then group child 0, then ScaleY.
            Storyboard.SetTargetProperty(PennerAnim, propertyPath);
            AnimSB.Children.Add(PennerAnim);

            // If our storyboard was created internally, then we start it within the constructor.
            // Otherwise, we let the user define when it should start.
            if (internalSB)
                AnimSB.Begin(Container, true);

        }

        protected override void Animation_Completed(object sender, EventArgs e)
        {
            // If the transform is not that group shape, the casts throw. The error is only traced,
            // and completion is still reported.
            try
            {
                // Clean up animation properties in preparation for new ones to be applied in the future.
                CleanupAnimation();

                //// Grab the scale and udpate it manually.
                myTransformGroup = (TransformGroup)element.RenderTransform;
                scaleT = (ScaleTransform)myTransformGroup.Children[0];
                // With the animation gone, this local value keeps the scale where it finished
                // instead of snapping back.
                scaleT.ScaleY = Reverse ? start : end;

            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message);
            }

            // Raised even when the update above failed.
            RaiseFinish();
        }
    }
}
