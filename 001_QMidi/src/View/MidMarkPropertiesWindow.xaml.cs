/*
 * Code-behind of a properties dialog; its OK handler ends the modal dialog with a true result.
 */
using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for MidMarkPropertiesWindow.xaml
    /// </summary>
    public partial class MidMarkPropertiesWindow : Window
    {
        public MidMarkPropertiesWindow()
        {
            InitializeComponent();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns this true value to the caller that opened the window.
            DialogResult = true;
            Close();
        }
    }
}
