/*
 * Attached properties that let XAML mark elements as drag sources or drop targets for Node and
 * Command items. IsSource hooks a mouse handler that starts a copy drag of the element's
 * DataSource value. IsTarget turns on AllowDrop and hooks DragOver and Drop. DragOver checks the
 * target's DataType and DataContext against the dragged data: a Node may go onto a Protocol whose
 * Kind is 0, a Command onto a Node, and everything else is refused. Drop appends a clone of the
 * item to the target's collection and sets its Parent.
 */
namespace CONF.Services
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public class DragDropService : DependencyObject
    {
        /// <summary>
        /// WPF calls this only when the value really changes, so setting true twice does not
        /// subscribe twice. Objects that are not FrameworkElements are ignored.
        /// </summary>
        public static readonly DependencyProperty IsTargetProperty = DependencyProperty.RegisterAttached("IsTarget", typeof(bool), typeof(DragDropService), new UIPropertyMetadata(false, delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
            FrameworkElement element = o as FrameworkElement;
            if (element != null)
            {
                if ((bool) e.NewValue)
                {
                    element.AllowDrop = true;
                    element.DragOver += dragOverHandler;
                    element.Drop += dropHandler;
                }
                else
                {
                    element.AllowDrop = false;
                    try
                    {
                        element.DragOver -= dragOverHandler;
                    }
                    catch
                    {
                    }
                    try
                    {
                        element.Drop -= dropHandler;
                    }
                    catch
                    {
                    }
                }
            }
        }));
        /// <summary>
        /// The Type a target accepts. DragOver asks the drag data for this type, and a null
        /// DataType refuses every drop.
        /// </summary>
        public static readonly DependencyProperty DataTypeProperty = DependencyProperty.RegisterAttached("DataType", typeof(Type), typeof(DragDropService), new UIPropertyMetadata((PropertyChangedCallback) null));
        public static readonly DependencyProperty IsSourceProperty = DependencyProperty.RegisterAttached("IsSource", typeof(bool), typeof(DragDropService), new UIPropertyMetadata(false, delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
            FrameworkElement element = o as FrameworkElement;
            if (element != null)
            {
                if ((bool) e.NewValue)
                {
                    element.PreviewMouseMove += mouseMoveHandler;
                }
                else
                {
                    try
                    {
                        element.PreviewMouseMove -= mouseMoveHandler;
                    }
                    catch
                    {
                    }
                }
            }
        }));
        /// <summary>
        /// The object DoDragDrop carries from a source element. When it is null, no drag starts.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.RegisterAttached("DataSource", typeof(object), typeof(DragDropService), new UIPropertyMetadata((PropertyChangedCallback) null));
        /// <summary>
        /// Static initializers run in text order, so these are assigned after the properties above
        /// are registered. The callbacks read them only on a later value change, when they already
        /// exist.
        /// </summary>
        private static DragEventHandler dropHandler = new DragEventHandler(DragDropService.element_Drop);
        private static DragEventHandler dragOverHandler = new DragEventHandler(DragDropService.element_DragOver);
        private static MouseEventHandler mouseMoveHandler = new MouseEventHandler(DragDropService.element_PreviewMouseMove);

        /// <summary>
        /// Chooses by DataContext, not by DataType: a Protocol takes a Node, a Node takes a
        /// Command, and any other data or context is ignored. Adding a clone leaves the dragged
        /// object free for further drops, each of which adds another copy. A missing collection is
        /// created first so that Add has a target.
        /// </summary>
        private static void element_Drop(object sender, DragEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                object dataContext = element.DataContext;
                if (dataContext is Protocol)
                {
                    Protocol parent = dataContext as Protocol;
                    if (parent.nodes == null)
                    {
                        parent.nodes = new ObservableCollection<Node>();
                    }
                    Node data = e.Data.GetData(typeof(Node)) as Node;
                    if (data != null)
                    {
                        Node item = (Node) data.Clone();
                        item.Parent = parent;
                        parent.nodes.Add(item);
                    }
                }
                else if (dataContext is Node)
                {
                    Node targetNode = dataContext as Node;
                    if (targetNode.Commands == null)
                    {
                        targetNode.Commands = new ObservableCollection<Command>();
                    }
                    Command cmd = e.Data.GetData(typeof(Command)) as Command;
                    if (cmd != null)
                    {
                        Command newCmd = (Command) cmd.Clone();
                        newCmd.Parent = targetNode;
                        targetNode.Commands.Add(newCmd);
                    }
                }
            }
        }

        /// <summary>
        /// Every branch sets Handled so ancestor elements do not override the effect. Example: with
        /// DataType Node on a Protocol of Kind 0, dragging a Node gives Copy|Move. With Kind 1, or
        /// when a Command is dragged, the result is None. A missing DataType or DataContext also
        /// gives None.
        /// </summary>
        private static void element_DragOver(object sender, DragEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                object dataContext = element.DataContext;
                Type dataType = GetDataType(element);
                if ((dataType != null) && (dataContext != null))
                {
                    if (e.Data.GetData(dataType) == null)
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;
                    }
                    else if ((dataContext is Protocol) && (dataType == typeof(Node)))
                    {
                        if ((dataContext as Protocol).Kind == 0)
                        {
                            e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                            e.Handled = true;
                        }
                        else
                        {
                            e.Effects = DragDropEffects.None;
                            e.Handled = true;
                        }
                    }
                    else if ((dataContext is Node) && (dataType == typeof(Command)))
                    {
                        e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                        e.Handled = true;
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
        }

        public static Type GetDataType(DependencyObject obj)
        {
            return (Type) obj.GetValue(DataTypeProperty);
        }

        public static bool GetIsSource(DependencyObject obj)
        {
            return (bool) obj.GetValue(IsSourceProperty);
        }

        public static bool GetIsTarget(DependencyObject obj)
        {
            return (bool) obj.GetValue(IsTargetProperty);
        }

        public static void SetDataType(DependencyObject obj, Type value)
        {
            obj.SetValue(DataTypeProperty, value);
        }

        public static void SetIsSource(DependencyObject obj, bool value)
        {
            obj.SetValue(IsSourceProperty, value);
        }

        public static void SetIsTarget(DependencyObject obj, bool value)
        {
            obj.SetValue(IsTargetProperty, value);
        }

        /// <summary>
        /// Starts a drag on any mouse move with the left button held, with no distance threshold.
        /// DoDragDrop offers only Copy, so DragOver's Copy|Move settles on Copy, and the call
        /// blocks until the drag ends.
        /// </summary>
        private static void element_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                object itemValue = GetDataSource(sender as DependencyObject);
                if ((e.LeftButton == MouseButtonState.Pressed) && (itemValue != null))
                {
                    DragDrop.DoDragDrop(sender as DependencyObject, itemValue, DragDropEffects.Copy);
                }
            }
        }

        public static void SetDataSource(DependencyObject obj, object value)
        {
            obj.SetValue(DataSourceProperty, value);
        }

        public static object GetDataSource(DependencyObject obj)
        {
            return obj.GetValue(DataSourceProperty);
        }
    }
}
