/*
 * Builds the window from its XAML through InitializeComponent; it adds no code.
 */
using System.Windows;

namespace QMelody.Ui.View
{
    /// <summary>
    /// MarkListDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MarkListDialog : Window
    {
        public MarkListDialog()
        {
            InitializeComponent();
        }
    }
}
