/*
 * Lays out tree items as a vertical stack shifted right by LineWidth and draws one vertical
 * connector line in the gutter on their left. Measure sums the children's desired heights and adds
 * LineWidth to the widest one. Arrange stacks the items and records the smallest item or header
 * height and the last item's height in fields that OnRender then reads, so the line follows the
 * latest arrange pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AnybusConfig.Controls
{
    public class TreeViewPanel : Panel
    {
        /// <summary>
        /// Width of the left gutter: children are arranged at this x offset, and the measured width
        /// gets it added. Defaults to 10.
        /// </summary>
        public static readonly DependencyProperty LineWidthProperty
            = DependencyProperty.Register("LineWidth", typeof(double), typeof(TreeViewPanel),new PropertyMetadata(10.0));
        public double LineWidth
        {
            set
            {
                SetValue(LineWidthProperty, value);
            }
            get
            {
                return (double)GetValue(LineWidthProperty);
            }
        }

        /// <summary>
        /// Added to LineWidth to give the x position of the connector line, default 0; a sum below
        /// 0 is clamped to 0 in OnRender.
        /// </summary>
        public static readonly DependencyProperty LindPandingProperty
          = DependencyProperty.Register("LindPanding", typeof(double), typeof(TreeViewPanel), new PropertyMetadata(0.0));
        public double LindPanding
        {
            set
            {
                SetValue(LindPandingProperty, value);
            }
            get
            {
                return (double)GetValue(LindPandingProperty);
            }
        }
        /// <summary>
        /// Both are written only by ArrangeOverride and read by OnRender.
        /// </summary>
        private double minHeight=Double.MaxValue;
        private double lastItemHeight;
        protected override Size ArrangeOverride(Size finalSize)
        {
            Size resultSize = new Size();
            minHeight = Double.MaxValue;
            // Every child must be a TreeViewItem: the typed foreach casts each element and throws
            // on any other kind.
            foreach (TreeViewItem item in this.Children)
            {
                item.Arrange(new Rect(new Point(LineWidth, resultSize.Height), item.DesiredSize));
                if (resultSize.Width < item.DesiredSize.Width+LineWidth)
                    resultSize.Width = item.DesiredSize.Width+ LineWidth;
                // RenderSize is used because Arrange has just set it; the next item starts where
                // this one ends.
                resultSize.Height += item.RenderSize.Height;
                // minHeight tracks the smallest item or header height of this pass.
                if (minHeight > item.RenderSize.Height)
                    minHeight = item.RenderSize.Height;
                if(item.Header is System.Windows.FrameworkElement)
                {
                    var head = item.Header as System.Windows.FrameworkElement;
                    if (minHeight > head.ActualHeight)
                        minHeight = head.ActualHeight;
                }
                lastItemHeight = item.ActualHeight;
            }
            return resultSize;
        }



        protected override Size MeasureOverride(Size availableSize)
        {
            Size resultSize = new Size();
            foreach (UIElement item in this.Children)
            {
                item.Measure(availableSize);
                if (resultSize.Width < item.DesiredSize.Width)
                    resultSize.Width = item.DesiredSize.Width;
                resultSize.Height += item.DesiredSize.Height;
            }
            resultSize.Width += LineWidth;
            return resultSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Example: RenderSize 100, last item 30, minHeight 20 gives 100 - 30 + 10 = 80, so the
            // line ends halfway down the last header. With no children no line is drawn.
            var height = RenderSize.Height - lastItemHeight + minHeight / 2;
            var width = LineWidth + LindPanding;
            if(width<0)
                width=0;
            if (height > 0 && Children.Count > 0)
                dc.DrawLine(new Pen(Brushes.Black, 1), new Point(width, 0), new Point(width, height));
        }
    }
}
