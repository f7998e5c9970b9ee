using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for ConvertSettingsWindow3.xaml
    /// </summary>
    public partial class ConvertSettingsWindow3 : Window
    {
        public ConvertSettingsWindow3()
        {
            InitializeComponent();
        }
    }
}
