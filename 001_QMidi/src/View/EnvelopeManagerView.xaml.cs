using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for EnvelopeManagerView.xaml
    /// </summary>
    public partial class EnvelopeManagerView : UserControl
    {
        public EnvelopeManagerView()
        {
            InitializeComponent();
        }
    }
}
