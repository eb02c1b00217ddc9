using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace PhotoLib
{
    /// <summary>
    /// Base for animations of one double value on a named element. It holds the element, the start
    /// and end values and the storyboard, and on completion pins the property to the value it
    /// finished at: the end value, or the start value when Reverse plays it back.
    /// </summary>
    public class AnimationBase
    {
        public delegate void BasicEvent();
        public event BasicEvent AnimationCompleted;

        /// <summary>
        /// True only when this instance created the storyboard. It decides whether cleanup stops
        /// the whole storyboard or only clears the element's own animation.
        /// </summary>
        protected bool internalSB = false;
        protected PennerDoubleAnimation.Equations animationCurve =
            PennerDoubleAnimation.Equations.ExpoEaseOut;

        //Public Member(s)
        public Storyboard AnimSB;

        protected FrameworkElement element;
        protected double start;
        protected double end;
        protected double duration;
        public bool Reverse;
        public FrameworkElement Container;
        protected DependencyProperty dp;

        public PennerDoubleAnimation PennerAnim;

        protected double accelRatio;
        public PennerDoubleAnimation.Equations AnimationCurve
        {
            get { return animationCurve; }
            // Each setter reapplies every setting to PennerAnim, so none may be set before a
            // subclass has created PennerAnim.
            set { animationCurve = value; SetAnimationVars(); }
        }

        public double AccelRatio
        {
            get { return accelRatio; }
            set { accelRatio = value; SetAnimationVars(); }
        }

        protected double decelRatio;
        public double DecelRatio
        {
            get { return decelRatio; }
            set { decelRatio = value; SetAnimationVars(); }
        }

        public AnimationBase() { }

        public AnimationBase(Storyboard sb,
            FrameworkElement fe, double start, double end, double duration)
        {
            // The element must have a FrameworkElement parent and a name: the storyboard finds its
            // target by that name in the parent's scope.
            Container = fe.Parent as FrameworkElement;
            element = fe;
            this.start = start;
            this.end = end;
            this.duration = duration;

            //Register the name with this animation container.
            if (Container.FindName(element.Name) == null)
            {
                // Registering a name that is already registered throws, hence the lookup first.
                Container.RegisterName(element.Name, element);
            }

            // Insure Visibility (this will not hurt if already visible)
            if (element.Visibility == Visibility.Hidden)
            {
                element.Visibility = Visibility.Visible;
            }

            // Use the external storyboard.
            AnimSB = sb;

            // Create an internal storyboard if an external one was not
            // passed in by the user.
            if (sb == null)
            {
                AnimSB = new Storyboard();
                internalSB = true;
            }

            //Set event handler for when animation is complete.
            AnimSB.Completed += Animation_Completed;
        }

        #region Events
        protected void RaiseFinish()
        {
            if (AnimationCompleted != null)
            {
                AnimationCompleted();
            }
        }

        //Triggered when animation is complete.
        protected virtual void Animation_Completed(object sender, EventArgs e)
        {
            // Clean up animation properties in preparation for new ones to be
            // applied in the future.
            CleanupAnimation();

            // Set the value for the property being animated - so when
            // the animation disappears, the entity in question doesn't
            // jump back to its original state; this will insure that it
            // does not since it gets set to the value the animation
            // finished at, which is the start value after an auto-reverse.
            element.SetValue(dp, Reverse ? start : end);
        }
        #endregion

        protected void SetAnimationVars()
        {
            Storyboard.SetTargetName(PennerAnim, element.Name);
            PennerAnim.Equation = AnimationCurve;
            PennerAnim.AccelerationRatio = AccelRatio;
            PennerAnim.DecelerationRatio = DecelRatio;
            // Reverse is a plain field, so a change takes effect only on the next call here.
            PennerAnim.AutoReverse = Reverse;
        }

        //Removes the animation timeline from the referenced property.
        protected void CleanupAnimation()
        {
            // Unsubscribe first, so a reused external storyboard does not call this instance
            // again.
            AnimSB.Completed -= Animation_Completed;
            if (internalSB)
            {
                // Begun with Container as the controllable owner, so it must be stopped and
                // removed with that same object.
                AnimSB.Stop(Container);
                AnimSB.Remove(Container);
            }
            else
            {
                // An external storyboard is left to its owner; only the animation on dp held by
                // the element is dropped.
                element.BeginAnimation(dp, null);
            }
        }
    }
}
