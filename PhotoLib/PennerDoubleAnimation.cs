using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace PhotoLib
{
    /// <summary>
    /// Animates a double from From to To along one of Robert Penner's easing equations.
    /// </summary>
    public class PennerDoubleAnimation : DoubleAnimationBase
    {
        public enum Equations
        {
            ExpoEaseOut,
            QuadEaseIn
        }

        public static readonly DependencyProperty EquationProperty = DependencyProperty.Register(
            "Equation", typeof(Equations), typeof(PennerDoubleAnimation), new PropertyMetadata(Equations.ExpoEaseOut));
        public static readonly DependencyProperty FromProperty = DependencyProperty.Register(
            "From", typeof(double), typeof(PennerDoubleAnimation));
        public static readonly DependencyProperty ToProperty = DependencyProperty.Register(
            "To", typeof(double), typeof(PennerDoubleAnimation));

        public PennerDoubleAnimation() { }

        public PennerDoubleAnimation(Equations equation, double from, double to, Duration duration)
        {
            Equation = equation;
            From = from;
            To = to;
            Duration = duration;
        }

        public Equations Equation
        {
            get { return (Equations)GetValue(EquationProperty); }
            set { SetValue(EquationProperty, value); }
        }

        public double From
        {
            get { return (double)GetValue(FromProperty); }
            set { SetValue(FromProperty, value); }
        }

        public double To
        {
            get { return (double)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }

        protected override double GetCurrentValueCore(double defaultOriginValue, double defaultDestinationValue, AnimationClock clock)
        {
            // A clock with no progress counts as the start, so From is returned.
            double t = clock.CurrentProgress ?? 0;
            // The base class's origin and destination values are ignored; an unset From or To
            // counts as 0.
            double change = To - From;
            switch (Equation)
            {
                case Equations.QuadEaseIn:
                    // For From 0, To 100 and t 0.5 this gives 25.
                    return change * t * t + From;
                default:
                    // 1 - 2^(-10t) only reaches about 0.999 at t 1, so the end snaps to To
                    // exactly. For From 0, To 100 and t 0.5 this gives 96.875.
                    return t >= 1 ? To : change * (-Math.Pow(2, -10 * t) + 1) + From;
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            // Freezable cloning and freezing need a fresh instance of this exact type.
            return new PennerDoubleAnimation();
        }
    }
}
