using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for EditMidiMarkerWindow.xaml
    /// </summary>
    public partial class EditMidiMarkerWindow : Window
    {
        public EditMidiMarkerWindow()
        {
            InitializeComponent();
        }
    }
}
