using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for MergeIdbWindow.xaml
    /// </summary>
    public partial class MergeIdbWindow : Window
    {
        public MergeIdbWindow()
        {
            InitializeComponent();
        }
    }
}
