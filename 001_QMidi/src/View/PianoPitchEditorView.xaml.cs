using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for PianoPitchEditorView.xaml
    /// </summary>
    public partial class PianoPitchEditorView : UserControl
    {
        public PianoPitchEditorView()
        {
            InitializeComponent();
        }
    }
}
