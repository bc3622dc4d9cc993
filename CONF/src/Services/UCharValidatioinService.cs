/*
 * Attached IsValidate property that limits typing in a TextBox to text that can form a byte value.
 * Setting it to true subscribes a key filter and a text filter on the element, and setting it to
 * false removes them. Both handlers act only when the sender is a TextBox.
 */
namespace CONF.Services
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public class UCharValidatioinService : DependencyObject
    {
        public static readonly DependencyProperty IsValidateProperty = DependencyProperty.RegisterAttached("IsValidate", typeof(bool), typeof(UCharValidatioinService), new PropertyMetadata(false, delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
            FrameworkElement element = o as FrameworkElement;
            if (element != null)
            {
                if ((bool) e.NewValue)
                {
                    element.PreviewKeyDown += new KeyEventHandler(UCharValidatioinService.PreviewKeyDown);
                    element.PreviewTextInput += new TextCompositionEventHandler(UCharValidatioinService.PreviewTextInput);
                }
                else
                {
                    // Removing with a new delegate works because delegates to the same static
                    // method compare equal.
                    element.PreviewKeyDown -= new KeyEventHandler(UCharValidatioinService.PreviewKeyDown);
                    element.PreviewTextInput -= new TextCompositionEventHandler(UCharValidatioinService.PreviewTextInput);
                }
            }
        }));

        /// <summary>
        /// Lets through the main-row digit keys D0 to D9, Back, Return, Delete, Decimal and
        /// OemPeriod. Every other key is swallowed by marking it handled, so numpad digits, arrows
        /// and Tab are blocked too.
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
        /// Checks only the newly typed text, not the whole box. "." passes the key filter but fails
        /// byte.TryParse here. Typing 9, 9, 9 succeeds one character at a time and leaves 999, so
        /// the range of the whole value is not checked here.
        /// </summary>
        private static void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox)
            {
                byte num;
                if (!byte.TryParse(e.Text, out num))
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
