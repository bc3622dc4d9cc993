using System.Windows;
using AnybusConfig.Services;

namespace AnybusConfig
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // DataChangeService raises this on the main window after every edit of the project.
            AddHandler(DataChangeObject.DataChangedEvent, new RoutedEventHandler(OnDataChanged));
        }

        MainViewModel ViewModel => (MainViewModel)DataContext;

        void OnDataChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.DataChanged = true;
            ViewModel.UpdateSlaveAddress();
        }

        void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.SelectedValue = e.NewValue;
        }
    }
}
