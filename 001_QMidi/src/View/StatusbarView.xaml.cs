using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for StatusbarView.xaml
    /// </summary>
    public partial class StatusbarView : UserControl
    {
        public StatusbarView()
        {
            InitializeComponent();
        }
    }
}
