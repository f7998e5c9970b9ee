using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for AmplitudeNodeListWindow.xaml
    /// </summary>
    public partial class AmplitudeNodeListWindow : Window
    {
        public AmplitudeNodeListWindow()
        {
            InitializeComponent();
        }
    }
}
