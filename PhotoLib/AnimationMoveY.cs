using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PhotoLib
{
    public class AnimationMoveY : AnimationBase
    {
        TransformGroup myTransformGroup;
        TranslateTransform transT;

        public AnimationMoveY(Storyboard sb,
            FrameworkElement fe, double start, double end, double duration)
            : base(sb, fe, start, end, duration)
        {
            // if there is no transform, insert a new one for us.
            if (fe.RenderTransform == Transform.Identity)
            {
                // Only an identity transform is replaced, by a group of scale at index 0 and
                // translate at index 1, matching the scale classes. Any other transform must
                // already have that shape.
                transT = new TranslateTransform(0, start);

                myTransformGroup = new TransformGroup();
                myTransformGroup.Children.Add(new ScaleTransform(1, 1));
                myTransformGroup.Children.Add(transT);

                element.RenderTransform = myTransformGroup;
            }

            // Insure Visibility (this will not hurt if already visible)
            if (element.Visibility == Visibility.Hidden)
            {
                element.Visibility = Visibility.Visible;
            }

            // property path gets the translateY property in this example.
            PropertyPath propertyPath = new PropertyPath(
                        "(0).(1)[1].(2)",
                        UIElement.RenderTransformProperty,
                        TransformGroup.ChildrenProperty,
                        TranslateTransform.YProperty);

            // Set so CleanupAnimation can clear an external storyboard's animation, even though
            // the animated value is Y.
            dp = UIElement.RenderTransformProperty;

            PennerAnim = new PennerDoubleAnimation(animationCurve, 
                start, end, new Duration(TimeSpan.FromMilliseconds(duration)));

            SetAnimationVars();

            // RenderTransform, then group child 1, then Y.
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

                myTransformGroup = (TransformGroup)element.RenderTransform;
                transT = (TranslateTransform)myTransformGroup.Children[1];
                // With the animation gone, this local value keeps the element where it finished
                // instead of snapping back.
                transT.Y = Reverse ? start : end;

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
