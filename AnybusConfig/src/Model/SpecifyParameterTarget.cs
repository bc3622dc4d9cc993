/*
 * Registers a bubbling routed event named "SpecifyParameter" that takes a plain
 * RoutedEventHandler.
 */
using System.Windows;

namespace AnybusConfig.Model
{
    public class SpecifyParameterTarget : DependencyObject
    {
        public static readonly RoutedEvent SpecifyParameterEvent = EventManager.RegisterRoutedEvent("SpecifyParameter", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SpecifyParameterTarget));
    }
}
