using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for ConvertMidChannelSettingWindow.xaml
    /// </summary>
    public partial class ConvertMidChannelSettingWindow : Window
    {
        public ConvertMidChannelSettingWindow()
        {
            InitializeComponent();
        }
    }
}
