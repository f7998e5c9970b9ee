using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for VibratoSettingsWindow.xaml
    /// </summary>
    public partial class VibratoSettingsWindow : Window
    {
        public VibratoSettingsWindow()
        {
            InitializeComponent();
        }
    }
}
