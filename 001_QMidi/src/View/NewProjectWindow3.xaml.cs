using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for NewProjectWindow3.xaml
    /// </summary>
    public partial class NewProjectWindow3 : Window
    {
        public NewProjectWindow3()
        {
            InitializeComponent();
        }
    }
}
