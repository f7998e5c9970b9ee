using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for CpuLoadingWindow.xaml
    /// </summary>
    public partial class CpuLoadingWindow : Window
    {
        public CpuLoadingWindow()
        {
            InitializeComponent();
        }
    }
}
