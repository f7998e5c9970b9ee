using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for InsFileManagerView.xaml
    /// </summary>
    public partial class InsFileManagerView : UserControl
    {
        public InsFileManagerView()
        {
            InitializeComponent();
        }
    }
}
