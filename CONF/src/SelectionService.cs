/*
 * Holds the current selection as one static, settable object.
 */
namespace CONF
{
    internal static class SelectionService
    {
        public static object SelectedItem { get; set; }
    }
}
