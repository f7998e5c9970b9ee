using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for CustomMessageBox2.xaml
    /// </summary>
    public partial class CustomMessageBox2 : Window
    {
        public CustomMessageBox2()
        {
            InitializeComponent();
        }
    }
}
