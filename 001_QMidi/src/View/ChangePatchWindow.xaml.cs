using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for ChangePatchWindow.xaml
    /// </summary>
    public partial class ChangePatchWindow : Window
    {
        public ChangePatchWindow()
        {
            InitializeComponent();
        }
    }
}
