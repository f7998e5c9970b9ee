using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for ConvertSettingsWindow2.xaml
    /// </summary>
    public partial class ConvertSettingsWindow2 : Window
    {
        public ConvertSettingsWindow2()
        {
            InitializeComponent();
        }
    }
}
