using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for MidiMarkEditorView.xaml
    /// </summary>
    public partial class MidiMarkEditorView : UserControl
    {
        public MidiMarkEditorView()
        {
            InitializeComponent();
        }
    }
}
