using System.Windows;
using Q_Midi.ViewModel;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public PasswordWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A PasswordBox does not bind its password, so the typed text is handed to the view model here.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordWindowViewModel vm = DataContext as PasswordWindowViewModel;
            if (vm != null)
            {
                vm.Password = passwordBox.Password;
            }
        }
    }
}
