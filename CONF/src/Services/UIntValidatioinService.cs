/*
 * Attached IsValidate property that limits typing in a TextBox to text that can form an unsigned
 * 32-bit value. Setting it to true subscribes a key filter and a text filter on the element, and
 * setting it to false removes them. Both handlers act only for a TextBox sender.
 */
namespace CONF.Services
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public class UIntValidatioinService : DependencyObject
    {
        public static readonly DependencyProperty IsValidateProperty = DependencyProperty.RegisterAttached("IsValidate", typeof(bool), typeof(UIntValidatioinService), new PropertyMetadata(false, delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
            FrameworkElement element = o as FrameworkElement;
            if (element != null)
            {
                if ((bool) e.NewValue)
                {
                    element.PreviewKeyDown += new KeyEventHandler(UIntValidatioinService.PreviewKeyDown);
                    element.PreviewTextInput += new TextCompositionEventHandler(UIntValidatioinService.PreviewTextInput);
                }
                else
                {
                    // Removal works with a new delegate because delegates to the same static
                    // method compare equal.
                    element.PreviewKeyDown -= new KeyEventHandler(UIntValidatioinService.PreviewKeyDown);
                    element.PreviewTextInput -= new TextCompositionEventHandler(UIntValidatioinService.PreviewTextInput);
                }
            }
        }));

        /// <summary>
        /// Passes the main-row digits D0 to D9, Back, Return, Delete, Decimal and OemPeriod. Any
        /// other key is marked handled and dropped, so numpad digits, arrows and Tab do not reach
        /// the box.
        /// </summary>
        private static void PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox)
            {
                Key key = e.Key;
                if ((((key != Key.D0) && (key != Key.D1)) && ((key != Key.D2) && (key != Key.D3))) && (((key != Key.D4) && (key != Key.D5)) && ((key != Key.D6) && (key != Key.D7))) && (((key != Key.D8) && (key != Key.D9)) && (((key != Key.Back) && (key != Key.Return)) && (key != Key.Decimal))) && ((key != Key.OemPeriod) && (key != Key.Delete)))
                {
                    e.Handled = true;
                }
                else
                {
                    e.Handled = false;
                }
            }
        }

        /// <summary>
        /// Only the inserted text is parsed, not the resulting content. "." gets past the key
        /// filter but fails uint.TryParse. A value past 4294967295 can still be built up digit by
        /// digit, because each single digit parses.
        /// </summary>
        private static void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox)
            {
                uint num;
                if (!uint.TryParse(e.Text, out num))
                {
                    e.Handled = true;
                }
            }
        }

        public static bool GetIsValidate(DependencyObject obj)
        {
            return (bool) obj.GetValue(IsValidateProperty);
        }

        public static void SetIsValidate(DependencyObject obj, bool value)
        {
            obj.SetValue(IsValidateProperty, value);
        }
    }
}
