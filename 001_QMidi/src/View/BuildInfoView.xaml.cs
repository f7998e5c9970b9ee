using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for BuildInfoView.xaml
    /// </summary>
    public partial class BuildInfoView : UserControl
    {
        public BuildInfoView()
        {
            InitializeComponent();
        }
    }
}
