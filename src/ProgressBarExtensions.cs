using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace RalraDex
{
    public static class ProgressBarExtensions
    {
        /// <summary>
        /// Moves the bar to percent with a short animation, or at once when immediately is true.
        /// </summary>
        public static void SetPercent(this ProgressBar progressBar, int percent, bool immediately)
        {
            if (immediately)
            {
                // Removing the animation lets the plain value show again.
                progressBar.BeginAnimation(RangeBase.ValueProperty, null);
                progressBar.Value = percent;
            }
            else
            {
                progressBar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(percent, TimeSpan.FromMilliseconds(500)));
            }
        }
    }
}
