using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AnybusConfig.Model;
using AnybusConfig.Services;
using DelegateCommand;
using static AnybusConfig.Model.PredefineObjects;

namespace AnybusConfig
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // DataChangeService raises this on the main window after every edit of the project.
            AddHandler(DataChangeObject.DataChangedEvent, new RoutedEventHandler(OnDataChanged));
            AddHandler(SpecifyParameterTarget.SpecifyParameterEvent, new RoutedEventHandler(OnSpecifyParameter));
        }

        MainViewModel ViewModel => (MainViewModel)DataContext;

        void OnDataChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.DataChanged = true;
            ViewModel.UpdateSlaveAddress();
        }

        /// <summary>
        /// Fieldbus Type and Protocol Mode bring the project in line as the loaders build it. The
        /// combo box raises this on its first binding too, so only a project that differs changes.
        /// </summary>
        void OnSpecifyParameter(object sender, RoutedEventArgs e)
        {
            var para = (Parameter)e.OriginalSource;
            var root = ViewModel.Root;
            var bus = root.Components[0];
            if (para == bus.Parameters[0] && bus.Device.Name != para.Items[para.Index])
            {
                bus.Device = Predefined.GetDeviceByName(para.Items[para.Index]);
                bus.Profinets.Clear();
                bus.Profinets.Add(Predefined.CreateProfinet(bus.Device.ProfinetType));
            }
            else if (para == root.Components[1].Parameters[2])
            {
                var type = para.Index == 0 ? SubNetworkTypes.GenericDataSubNetwork : SubNetworkTypes.ABCCMSubNetwork;
                if (root.Components.Skip(2).All(c => c.Type == Predefined.SubNetworks[(int)type].Type))
                    return;
                while (root.Components.Count > 2)
                    root.Components.RemoveAt(2);
                for (int i = 0; i < bus.Device.Subnets.Count; i++)
                {
                    var subNet = Predefined.CreateSubNetwork(type);
                    subNet.Parent = root;
                    root.Components.Add(subNet);
                }
            }
        }

        // A command's Text is its key in the language dictionaries.
        void CommandItem_Loaded(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)sender;
            item.SetResourceReference(HeaderedItemsControl.HeaderProperty, ((DelegateCommand<object>)item.DataContext).Text);
        }

        void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.SelectedValue = e.NewValue;
        }
    }
}
