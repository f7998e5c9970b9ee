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
    }
}
