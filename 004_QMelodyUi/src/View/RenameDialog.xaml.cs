/*
 * Builds the window from its XAML through InitializeComponent; it adds no code.
 */
using System.Windows;

namespace QMelody.Ui.View
{
    /// <summary>
    /// RenameDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RenameDialog : Window
    {
        public RenameDialog()
        {
            InitializeComponent();
        }
    }
}
