/*
 * Attached properties Removeable, a bool that defaults to false, and TargetType, a Type. When
 * TargetType changes on a TreeViewItem, Removeable is re-coerced on that item; on other elements
 * the value is only stored.
 */
namespace CONF.Services
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class RemoveItemBehavior : DependencyObject
    {
        public static readonly DependencyProperty RemoveableProperty = DependencyProperty.RegisterAttached("Removeable", typeof(bool), typeof(RemoveItemBehavior), new PropertyMetadata(false, delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
        }));
        /// <summary>
        /// Removeable is registered with an empty change callback and no coerce callback, so this
        /// recalculation keeps its current value.
        /// </summary>
        public static readonly DependencyProperty TargetTypeProperty = DependencyProperty.RegisterAttached("TargetType", typeof(Type), typeof(RemoveItemBehavior), new PropertyMetadata(null, delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
            TreeViewItem item = o as TreeViewItem;
            if (item != null)
            {
                item.CoerceValue(RemoveableProperty);
            }
        }));

        public static bool GetRemoveable(DependencyObject obj)
        {
            return (bool) obj.GetValue(RemoveableProperty);
        }

        public static void SetRemoveable(DependencyObject obj, bool value)
        {
            obj.SetValue(RemoveableProperty, value);
        }

        public static Type GetTargetType(DependencyObject obj)
        {
            return (Type) obj.GetValue(TargetTypeProperty);
        }

        public static void SetTargetType(DependencyObject obj, Type value)
        {
            obj.SetValue(TargetTypeProperty, value);
        }
    }
}
