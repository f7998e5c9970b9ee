using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for EnvFileManagerView.xaml
    /// </summary>
    public partial class EnvFileManagerView : UserControl
    {
        public EnvFileManagerView()
        {
            InitializeComponent();
        }
    }
}
