using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for Nx1ConvertSettingsWindow3.xaml
    /// </summary>
    public partial class Nx1ConvertSettingsWindow3 : Window
    {
        public Nx1ConvertSettingsWindow3()
        {
            InitializeComponent();
        }
    }
}
