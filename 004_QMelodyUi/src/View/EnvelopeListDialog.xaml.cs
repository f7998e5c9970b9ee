/*
 * Builds the window from its XAML through InitializeComponent; the window adds no code of its own.
 */
using System.Windows;

namespace QMelody.Ui.View
{
    /// <summary>
    /// EnvelopeListDialog.xaml 的交互逻辑
    /// </summary>
    public partial class EnvelopeListDialog : Window
    {
        public EnvelopeListDialog()
        {
            InitializeComponent();
        }
    }
}
