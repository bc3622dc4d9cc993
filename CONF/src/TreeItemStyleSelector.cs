/*
 * Chooses a tree item's style from the item's runtime type, returning the property that matches a
 * Device, Port, Protocol, Node, Command or topic item.
 */
using System.Windows;
using System.Windows.Controls;

namespace CONF
{
    public class TreeItemStyleSelector : StyleSelector
    {
        public Style Device { get; set; }
        public Style Port { get; set; }
        public Style Node { get; set; }
        public Style Protocol { get; set; }
        public Style Cmd { get; set; }
        public Style Topic { get; set; }
        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is Device)
            {
                return Device;
            }
            else if (item is Port)
            {
                return Port;
            }
            else if (item is Protocol)
            {
                return Protocol;
            }
            else if (item is Node)
            {
                return Node;
            }
            else if (item is Command)
            {
                return Cmd;
            }
            else if (item is topic)
            {
                return Topic;
            }
            else
            {
                // Any other item, including null, falls back to the Device style. A property that
                // was never set yields null.
                return Device;
            }
        }
    }
}
