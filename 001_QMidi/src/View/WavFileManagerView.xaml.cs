using System.Windows.Controls;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for WavFileManagerView.xaml
    /// </summary>
    public partial class WavFileManagerView : UserControl
    {
        public WavFileManagerView()
        {
            InitializeComponent();
        }
    }
}
