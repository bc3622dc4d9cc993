/*
 * Starts the WPF application: the base startup runs first, then a MainWindow bound to a new
 * MainViewModel is created and shown.
 */
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace AnybusConfig
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow { DataContext = new MainViewModel() }.Show();
        }
    }
}
