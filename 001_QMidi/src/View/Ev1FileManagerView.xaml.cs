using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for Ev1FileManagerView.xaml
    /// </summary>
    public partial class Ev1FileManagerView : UserControl
    {
        public Ev1FileManagerView()
        {
            InitializeComponent();
        }
    }
}
