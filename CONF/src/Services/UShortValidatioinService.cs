/*
 * Attached IsValidate property that limits typing in a TextBox to text that can form an unsigned
 * 16-bit value. Turning it on subscribes a key filter and a text filter, and turning it off
 * unsubscribes them. Both filters act only when the sender is a TextBox.
 */
namespace CONF.Services
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public class UShortValidatioinService : DependencyObject
    {
        public static readonly DependencyProperty IsValidateProperty = DependencyProperty.RegisterAttached("IsValidate", typeof(bool), typeof(UShortValidatioinService), new PropertyMetadata(false, delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
            FrameworkElement element = o as FrameworkElement;
            if (element != null)
            {
                if ((bool) e.NewValue)
                {
                    element.PreviewKeyDown += new KeyEventHandler(UShortValidatioinService.PreviewKeyDown);
                    element.PreviewTextInput += new TextCompositionEventHandler(UShortValidatioinService.PreviewTextInput);
                }
                else
                {
                    // Unsubscribing with a new delegate works because delegates to the same static
                    // method are equal.
                    element.PreviewKeyDown -= new KeyEventHandler(UShortValidatioinService.PreviewKeyDown);
                    element.PreviewTextInput -= new TextCompositionEventHandler(UShortValidatioinService.PreviewTextInput);
                }
            }
        }));

        /// <summary>
        /// Accepts only D0 to D9 on the main row, Back, Return, Delete, Decimal and OemPeriod.
        /// Other keys are marked handled and lost, including numpad digits, arrows and Tab.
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
        /// Tests each inserted piece of text alone. A "." is refused by ushort.TryParse here.
        /// Typing 7, 0, 0, 0, 0 is accepted and leaves 70000, above the 65535 limit, so the final
        /// value is not range-checked here.
        /// </summary>
        private static void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox)
            {
                ushort num;
                if (!ushort.TryParse(e.Text, out num))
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
