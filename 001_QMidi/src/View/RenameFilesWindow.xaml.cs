using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for RenameFilesWindow.xaml
    /// </summary>
    public partial class RenameFilesWindow : Window
    {
        public RenameFilesWindow()
        {
            InitializeComponent();
        }
    }
}
