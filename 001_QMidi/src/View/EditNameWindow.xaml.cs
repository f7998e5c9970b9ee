using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for EditNameWindow.xaml
    /// </summary>
    public partial class EditNameWindow : Window
    {
        public EditNameWindow()
        {
            InitializeComponent();
        }
    }
}
