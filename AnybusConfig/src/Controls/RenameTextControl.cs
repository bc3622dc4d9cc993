/*
 * A WPF control for in-place renaming: Rename shows and focuses the template's "Editor" text box,
 * and losing focus or pressing Enter commits the typed value to Text and collapses the editor.
 * Until OnApplyTemplate finds the editor, Rename does nothing and Enter is only swallowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AnybusConfig.Controls
{
    public class RenameTextControl : Control
    {
        /// <summary>
        /// Two-way by default, so a binding written without a Mode pushes committed renames back to
        /// its source.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RenameTextControl), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        private TextBox editor;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        static RenameTextControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RenameTextControl), new FrameworkPropertyMetadata(typeof(RenameTextControl)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Only a TextBox named "Editor" is used; any other element leaves editor null.
            editor = GetTemplateChild("Editor") as TextBox;
            if (editor != null)
            {
                editor.LostFocus += delegate
                {
                    string text = editor.Text;
                    // Empty input and an unchanged name are skipped, so Text keeps its value.
                    if (!string.IsNullOrEmpty(text) && text != Text)
                    {
                        Text = text;
                    }
                    editor.Visibility = Visibility.Collapsed;
                };
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (editor != null)
                {
                    // Enter is consumed here, so the editor never receives it; the typed name is
                    // taken here as on LostFocus.
                    if (!string.IsNullOrEmpty(editor.Text) && editor.Text != Text)
                        Text = editor.Text;
                    editor.Visibility = Visibility.Collapsed;
                }
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        public void Rename()
        {
            if (editor != null)
            {
                editor.Visibility = Visibility.Visible;
                editor.Focus();
                // Selecting everything lets the first keystroke replace whatever the editor shows.
                editor.SelectAll();
            }
        }
    }
}
