using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for NewIdbWindow.xaml
    /// </summary>
    public partial class NewIdbWindow : Window
    {
        public NewIdbWindow()
        {
            InitializeComponent();
        }
    }
}
