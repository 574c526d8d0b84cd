using System.Windows;
using System.Windows.Controls;
using BRATANIX.ViewModels;
using System.Xaml;
using System;

namespace BRATANIX
{
    public partial class MainWindow : Window
    { 
        public MainWindow()
        {
            // The model is bound before InitializeComponent so XAML bindings resolve against it;
            // Started runs only once the controls exist.
            Model = new MainViewModel(Dispatcher);
            DataContext = Model;
            Model.MainWindow = this;

            InitializeComponent();
            Model.Started();
        }

        public MainViewModel Model { get; set; }

        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            // Ports are listed again on every open, so a device plugged in later shows up.
            Model.RefreshCOMPorts();
        }
    }
}
