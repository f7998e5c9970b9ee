using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for EnvNodePropertiesWindow.xaml
    /// </summary>
    public partial class EnvNodePropertiesWindow : Window
    {
        public EnvNodePropertiesWindow()
        {
            InitializeComponent();
        }
    }
}
