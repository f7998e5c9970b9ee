using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for RenameIdbFilesWindow.xaml
    /// </summary>
    public partial class RenameIdbFilesWindow : Window
    {
        public RenameIdbFilesWindow()
        {
            InitializeComponent();
        }
    }
}
