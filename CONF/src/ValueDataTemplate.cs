/*
 * Two WPF template selectors choose how items are drawn. DisplayDataTemplateSelector tests the
 * item's runtime type against Device, Port, Protocol, Node, Command and topic, in that order.
 * PxDataTemplate reads a DataField's integer type code and maps it through px_type to one of six
 * editor templates. Both return only templates held in their own settable properties. Whatever is
 * assigned there is what appears, and a property left unassigned yields null for its case.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CONF
{
    /// <summary>
    /// Picks the display template by model type. Unknown items get WPF's default, which is null.
    /// </summary>
    public class DisplayDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Device { get; set; }
        public DataTemplate Port { get; set; }
        public DataTemplate Protocol { get; set; }
        public DataTemplate Node { get; set; }
        public DataTemplate Cmd { get; set; }
        public DataTemplate Topic { get; set; }
        /// <summary>
        /// Type tests run top to bottom and stop at the first hit. An item that is both a Port and
        /// a Protocol through inheritance would get the Port template.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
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
                return base.SelectTemplate(item, container);
            }
        }
    }

    /// <summary>
    /// Picks a pX editor by its type code. The codes must stay in step with the switch in
    /// ParseHelper.Parse.
    /// </summary>
    public class PxDataTemplate : DataTemplateSelector
    {
        public DataTemplate String { get; set; }
        public DataTemplate UChar { get; set; }
        public DataTemplate UShort { get; set; }
        public DataTemplate UInt { get; set; }
        public DataTemplate IP { get; set; }
        public DataTemplate Enum { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is DataField)
            {
                // The cast after the is check cannot give null here. A code such as 6 or -1
                // matches no case and breaks out to the base call below.
                switch ((item as DataField).type)
                {
                    case (int)px_type.STRING:
                        return String;
                    case (int)px_type.UNSIGNED_CHAR:
                        return UChar;
                    case (int)px_type.UNSIGNED_SHORT:
                        return UShort;
                    case (int)px_type.UNSIGNED_INT:
                        return UInt;
                    case (int)px_type.IP:
                        return IP;
                    case (int)px_type.SELECTION:
                        return Enum;
                    default:
                        break;
                }
            }
            // Unknown codes and non-pX items get the base result, which is null.
            return base.SelectTemplate(item, container);
        }
    }
}
