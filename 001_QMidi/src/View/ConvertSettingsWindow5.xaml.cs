using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for ConvertSettingsWindow5.xaml
    /// </summary>
    public partial class ConvertSettingsWindow5 : Window
    {
        public ConvertSettingsWindow5()
        {
            InitializeComponent();
        }
    }
}
