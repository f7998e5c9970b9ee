using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for InstrumentPreviewView.xaml
    /// </summary>
    public partial class InstrumentPreviewView : UserControl
    {
        public InstrumentPreviewView()
        {
            InitializeComponent();
        }
    }
}
