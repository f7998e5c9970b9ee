using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for Ev2FileManagerView.xaml
    /// </summary>
    public partial class Ev2FileManagerView : UserControl
    {
        public Ev2FileManagerView()
        {
            InitializeComponent();
        }
    }
}
