/*
 * Keeps a bound TextBox's source in step with its text as the user types, and puts the source
 * value back when invalid text loses focus. One attached bool property switches this on and off.
 * Turning it on subscribes three static handlers, and turning it off removes them; elements that
 * are not TextBoxes are ignored. Each text change hands the binding's data item to its
 * RangeValidationRule and writes the source only when validation passes. The validation error
 * event copies the first error message into the tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CONF
{
    public class DataValidationBehavior : DependencyObject
    {
        public static readonly DependencyProperty AutoResetEnabledProperty =
            DependencyProperty.RegisterAttached("AutoResetEnabled", typeof(bool), typeof(DataValidationBehavior),
                new PropertyMetadata(false, (o, e) =>
                {
                    TextBox textBox = o as TextBox;
                    if (textBox != null)
                    {
                        if ((bool)e.NewValue)
                        {
                            textBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
                            textBox.TextChanged += TextBox_TextChanged;
                            // Validation.ErrorEvent is raised both when an error is added and when
                            // one is removed, on bindings that have NotifyOnValidationError set.
                            // That is what lets ValidationError set the tooltip and also clear it.
                            textBox.AddHandler(Validation.ErrorEvent, new RoutedEventHandler(ValidationError));
                        }
                        else
                        {
                            textBox.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
                            textBox.TextChanged -= TextBox_TextChanged;
                            textBox.RemoveHandler(Validation.ErrorEvent, new RoutedEventHandler(ValidationError));
                        }
                    }

                }));

        public static bool GetAutoResetEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoResetEnabledProperty);
        }

        public static void SetAutoResetEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoResetEnabledProperty, value);
        }

        private static void ValidationError(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                if (Validation.GetErrors(textBox).Count > 0)
                {
                    textBox.ToolTip = Validation.GetErrors(textBox)[0].ErrorContent.ToString();
                }
                else
                {
                    textBox.ToolTip = null;
                }
            }
        }

        private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression != null)
                {
                    if (bindingExpression.ParentBinding != null)
                    {
                        foreach (var rule in bindingExpression.ParentBinding.ValidationRules)
                        {
                            // Only the first RangeValidationRule is given the item. When the bound
                            // object does not implement IDataValidation, the rule gets null and
                            // then accepts every value.
                            if (rule is RangeValidationRule)
                            {
                                (rule as RangeValidationRule).DataItem = bindingExpression.DataItem as IDataValidation;
                                break;
                            }
                        }
                    }
                    // ValidateWithoutUpdate runs the binding's rules on the current text without
                    // writing the source, so text that fails validation never reaches the source.
                    if (bindingExpression.ValidateWithoutUpdate())
                    {
                        bindingExpression.UpdateSource();
                    }
                }
            }
        }

        private static void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression != null)
                {
                    if (bindingExpression.HasError)
                    {
                        // Invalid text is dropped by reloading the target from the source, which
                        // holds the last value that passed.
                        bindingExpression.UpdateTarget();
                    }
                    else
                    {
                        bindingExpression.UpdateSource();
                    }
                }
            }
        }
    }
}
