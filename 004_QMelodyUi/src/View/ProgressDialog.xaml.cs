/*
 * Builds the window from its XAML through InitializeComponent; it adds no code.
 */
using System.Windows;

namespace QMelody.Ui.View
{
    /// <summary>
    /// ProgressDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }
    }
}
