using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for EncodeAlgorithmMappingWindow.xaml
    /// </summary>
    public partial class EncodeAlgorithmMappingWindow : Window
    {
        public EncodeAlgorithmMappingWindow()
        {
            InitializeComponent();
        }
    }
}
