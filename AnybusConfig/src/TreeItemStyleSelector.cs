using AnybusConfig.Model;
using System.Windows;
using System.Windows.Controls;

namespace AnybusConfig
{
    /// <summary>
    /// Picks a tree item's style from the runtime type of its bound item, using the styles assigned
    /// to the properties below.
    /// </summary>
    public class TreeItemStyleSelector : StyleSelector
    {
        /// <summary>节点 Style</summary>
        public Style NodeStyle { get; set; }
        /// <summary>交换集合 Style</summary>
        public Style ExchangeStyle { get; set; }
        /// <summary>组合 Style</summary>
        public Style GroupStyle { get; set; }
        /// <summary>帧 Style</summary>
        public Style FrameStyle { get; set; }

        public Style ProfinetStyle { get; set; }
        public Style ComponentStyle { get; set; }

        /// <summary>
        /// The type checks run in order and the first match wins, so an item whose type derives
        /// from a type tested earlier gets that earlier style.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is Node)
            {
                if (NodeStyle != null)
                    return NodeStyle;
            }
            else if (item is Exchange)
            {
                if (ExchangeStyle != null)
                    return ExchangeStyle;
            }
            else if (item is Group)
            {
                if (GroupStyle != null)
                    return GroupStyle;
            }
            else if (item is Model.Frame)
            {
                // Frame is qualified with Model because System.Windows.Controls also declares a
                // Frame type.
                if (FrameStyle != null)
                    return FrameStyle;
            }
            else if (item is Profinet)
            {
                if (ProfinetStyle != null)
                    return ProfinetStyle;
            }
            else if (item is Component)
            {
                if (ComponentStyle != null)
                    return ComponentStyle;
            }

            // Reached for unlisted types, or when the matching style property is null; the base
            // StyleSelector returns null, leaving the container's default style.
            return base.SelectStyle(item, container);
        }

    }
}
