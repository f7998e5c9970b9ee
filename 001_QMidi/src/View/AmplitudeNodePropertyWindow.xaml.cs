using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for AmplitudeNodePropertyWindow.xaml
    /// </summary>
    public partial class AmplitudeNodePropertyWindow : Window
    {
        public AmplitudeNodePropertyWindow()
        {
            InitializeComponent();
        }
    }
}
