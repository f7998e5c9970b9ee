using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for MarkListWindow.xaml
    /// </summary>
    public partial class MarkListWindow : Window
    {
        public MarkListWindow()
        {
            InitializeComponent();
        }
    }
}
