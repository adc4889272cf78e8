using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PwConverter
{
    /// <summary>
    /// Base of the pages: fades a page out, calling the handler when it ends, or fades it in.
    /// </summary>
    public class AnimationBorder : Border
    {
        private static readonly Duration AnimationDuration = new Duration(TimeSpan.FromMilliseconds(200));

        public void StartOutAnimation(EventHandler _completed)
        {
            DoubleAnimation _animation = new DoubleAnimation(1.0, 0.0, AnimationDuration);
            _animation.Completed += _completed;
            this.BeginAnimation(UIElement.OpacityProperty, _animation);
        }

        public void StartInAnimation()
        {
            this.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, AnimationDuration));
        }
    }
}
