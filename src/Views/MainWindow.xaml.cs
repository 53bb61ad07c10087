using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;
using Livet.Messaging;
using Livet.Messaging.Windows;
using R4180LkUpdateWzd.Models;
using R4180LkUpdateWzd.ViewModels;

namespace R4180LkUpdateWzd.Views
{
    /// <summary>
    /// The wizard window: a frame for the pages, a status line and the button row.
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainWindowViewModel _vm;

        public MainWindow()
        {
            InitializeComponent();
            Gloval.GetInstance().MainWindowInstance = this;
            _vm = new MainWindowViewModel(MainFrame.NavigationService);
            Gloval.VmInstance = _vm;
            DataContext = _vm;
            // The status line shows the last log message
            StatusText.DataContext = Log.GetInstance();
            _vm.Messenger.Raised += Messenger_Raised;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Only once, on the first showing
            ContentRendered -= Window_ContentRendered;
            _vm.Initialize();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_vm.CanClose)
            {
                e.Cancel = true;
                _vm.CloseCanceledCallback();
            }
        }

        private void MainFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Pages are changed by the view model only; journal moves (Backspace, mouse back) are dropped
            if (e.NavigationMode == NavigationMode.Back || e.NavigationMode == NavigationMode.Forward)
            {
                e.Cancel = true;
            }
        }

        private void Messenger_Raised(InteractionMessage aMessage)
        {
            ConfirmationMessage confirm = aMessage as ConfirmationMessage;
            if (confirm != null)
            {
                MessageBoxResult result = MessageBox.Show(this, confirm.Text, confirm.Caption, confirm.Button, confirm.Image);
                confirm.Response = (result == MessageBoxResult.OK || result == MessageBoxResult.Yes);
                return;
            }
            WindowActionMessage action = aMessage as WindowActionMessage;
            if (action != null && action.Action == WindowAction.Close)
            {
                Close();
            }
        }
    }
}
