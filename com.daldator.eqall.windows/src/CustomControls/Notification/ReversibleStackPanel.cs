/*
 * A StackPanel that can arrange its children from last to first. ReverseOrder only affects
 * arrangement, so measuring is left to StackPanel. ArrangeOverride places each child along the
 * stacking axis in reversed or normal order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.Notification
{
    public class ReversibleStackPanel : StackPanel
    {
        /// <summary>
        /// Defaults to false, which keeps the InternalChildren order.
        /// </summary>
        public static readonly DependencyProperty ReverseOrderProperty = DependencyProperty.Register("ReverseOrder", typeof(bool), typeof(ReversibleStackPanel), new PropertyMetadata(false));

        public bool ReverseOrder
        {
            get { return (bool)GetValue(ReverseOrderProperty); }
            set { SetValue(ReverseOrderProperty, value); }
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            double left = 0;
            double top = 0;

            foreach (var child in ReverseOrder ? InternalChildren.Cast<UIElement>().Reverse() : InternalChildren.Cast<UIElement>())
            {
                Size childSize;
                if (Orientation == Orientation.Horizontal)
                {
                    // Each child gets its desired width and at least the panel's height. For
                    // example, a child 40 wide and 20 tall in a panel 100 high gets a 40×100 slot
                    // at the current left, and left then advances by 40.
                    childSize = new Size(child.DesiredSize.Width, Math.Max(arrangeSize.Height, child.DesiredSize.Height));
                    child.Arrange(new Rect(new Point(left, top), childSize));
                    left += childSize.Width;
                }
                else
                {
                    childSize = new Size(Math.Max(arrangeSize.Width, child.DesiredSize.Width), child.DesiredSize.Height);
                    child.Arrange(new Rect(new Point(left, top), childSize));
                    top += childSize.Height;
                }
            }

            // Returns the summed length along the stacking axis and the given size across it.
            return Orientation == Orientation.Horizontal ? new Size(left, arrangeSize.Height) : new Size(arrangeSize.Width, top);
        }
    }
}
