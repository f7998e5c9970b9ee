using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for MidInformationView.xaml
    /// </summary>
    public partial class MidInformationView : UserControl
    {
        public MidInformationView()
        {
            InitializeComponent();
        }
    }
}
