using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for Ny5dConvertSettingsWindow.xaml
    /// </summary>
    public partial class Ny5dConvertSettingsWindow : Window
    {
        public Ny5dConvertSettingsWindow()
        {
            InitializeComponent();
        }
    }
}
