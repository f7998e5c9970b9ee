using System.Windows;

namespace QMelody.Ui.View
{
    /// <summary>
    /// MidiSettingListDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MidiSettingListDialog : Window
    {
        public MidiSettingListDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The list edits the MIDI models directly and its view model has no OK command, so the
        /// OK button closes the dialog with a true result here.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
