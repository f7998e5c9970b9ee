using System.Windows;
using Q_Midi.ViewModel;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The window takes its MainViewModel from the locator here, so that App finds it as the
        /// DataContext right after construction.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = ((ViewModelLocator)FindResource("Locator")).Main;
        }
    }
}
