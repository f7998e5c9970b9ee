using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for InstrumentTreeView.xaml
    /// </summary>
    public partial class InstrumentTreeView : UserControl
    {
        public InstrumentTreeView()
        {
            InitializeComponent();
        }
    }
}
