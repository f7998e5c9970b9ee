using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for NewPitchSectionWindow.xaml
    /// </summary>
    public partial class NewPitchSectionWindow : Window
    {
        public NewPitchSectionWindow()
        {
            InitializeComponent();
        }
    }
}
