/*
 * Draws vertical connector lines beside a stack of tree items, like the trunk lines in a tree
 * view. Layout is plain StackPanel stacking, and OnRender draws the lines after the base render.
 * Every line sits at x = Offset and uses a pen built from LineBrush and LineThiness. Changing
 * Offset or LineThiness invalidates the visual so the lines are redrawn.
 */
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace CONF
{
   public class TreeViewItemPanel:StackPanel
   {
       /// <summary>
       /// Arrange and measure pass straight to StackPanel, so the lines never change the size or
       /// position of the children.
       /// </summary>
       protected override Size ArrangeOverride(System.Windows.Size arrangeSize)
       { 
           return base.ArrangeOverride(arrangeSize);
       }
       protected override Size MeasureOverride(System.Windows.Size constraint)
       {
           return base.MeasureOverride(constraint);
       }

       protected override void OnRender(DrawingContext dc)
       {
           base.OnRender(dc);
           // An empty panel draws nothing, and this check also keeps the last-child index below
           // from going out of range.
           if (this.Children.Count > 0)
           {
               Pen pen = new Pen(LineBrush, LineThiness);
               System.Windows.Point startPoint = new System.Windows.Point(Offset, 0);
               System.Windows.Point endPoint = new System.Windows.Point(Offset, 0);
               // The loop stops before the last child, so each earlier child gets a line covering
               // its full height; for example, a child at Y 20 with height 40 gives a line from 20
               // to 60, and lines for consecutive children join into one trunk.
               for (int i = 0; i < this.Children.Count - 1; i++)
               {
                   TreeViewItem child = this.Children[i] as TreeViewItem;
                   // Translating the child's origin gives its top edge in panel coordinates; only
                   // Y is used, and X stays at Offset.
                   System.Windows.Point point = child.TranslatePoint(new System.Windows.Point(), this);
                   startPoint.Y = point.Y;
                   endPoint.Y = startPoint.Y + child.RenderSize.Height;
                   dc.DrawLine(pen, startPoint, endPoint);
               }
               // The last child gets only an 8-unit stub from its top, so a top at 100 gives a
               // line from 100 to 108, and the trunk stops there.
               TreeViewItem last = this.Children[this.Children.Count - 1] as TreeViewItem;
               System.Windows.Point lastPoint = last.TranslatePoint(new System.Windows.Point(), this);
               startPoint.Y = lastPoint.Y;
               endPoint.Y = startPoint.Y + 8;
               dc.DrawLine(pen, startPoint, endPoint);
           }
       }


       /// <summary>
       /// This property has no change callback, so setting it here does not call InvalidateVisual.
       /// </summary>
       public Brush LineBrush
       {
           get { return (Brush)GetValue(LineBrushProperty); }
           set { SetValue(LineBrushProperty, value); }
       }

       // Using a DependencyProperty as the backing store for LineBrush.  This enables animation, styling, binding, etc...
       public static readonly DependencyProperty LineBrushProperty =
           DependencyProperty.Register("LineBrush", typeof(Brush), typeof(TreeViewItemPanel), new PropertyMetadata(null));



       /// <summary>
       /// Sets the pen's stroke thickness; the default is 0, and a change triggers a redraw through
       /// the callback.
       /// </summary>
       public double LineThiness
       {
           get { return (double)GetValue(LineThinessProperty); }
           set { SetValue(LineThinessProperty, value); }
       }

       // Using a DependencyProperty as the backing store for LineThiness.  This enables animation, styling, binding, etc...
       public static readonly DependencyProperty LineThinessProperty =
           DependencyProperty.Register("LineThiness", typeof(double), typeof(TreeViewItemPanel), new PropertyMetadata(0.0, (o, e) =>
           {
               (o as Panel).InvalidateVisual();
           }));



       /// <summary>
       /// The horizontal position, in panel coordinates, shared by every line.
       /// </summary>
       public double Offset
       {
           get { return (double)GetValue(OffsetProperty); }
           set { SetValue(OffsetProperty, value); }
       }

       // Using a DependencyProperty as the backing store for Offset.  This enables animation, styling, binding, etc...
       public static readonly DependencyProperty OffsetProperty =
           DependencyProperty.Register("Offset", typeof(double), typeof(TreeViewItemPanel), new PropertyMetadata(0.0, (o, e) =>
           {
               (o as Panel).InvalidateVisual();
           }));


   }
}
