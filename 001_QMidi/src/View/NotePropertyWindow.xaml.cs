using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for NotePropertyWindow.xaml
    /// </summary>
    public partial class NotePropertyWindow : Window
    {
        public NotePropertyWindow()
        {
            InitializeComponent();
        }
    }
}
