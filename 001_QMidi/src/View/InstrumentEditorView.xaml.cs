using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for InstrumentEditorView.xaml
    /// </summary>
    public partial class InstrumentEditorView : UserControl
    {
        public InstrumentEditorView()
        {
            InitializeComponent();
        }
    }
}
