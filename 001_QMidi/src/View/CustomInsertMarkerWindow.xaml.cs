using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for CustomInsertMarkerWindow.xaml
    /// </summary>
    public partial class CustomInsertMarkerWindow : Window
    {
        public CustomInsertMarkerWindow()
        {
            InitializeComponent();
        }
    }
}
