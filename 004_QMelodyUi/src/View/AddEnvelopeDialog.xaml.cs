/*
 * Builds the window from its XAML through InitializeComponent; the window adds no code of its own.
 */
using System.Windows;

namespace QMelody.Ui.View
{
    /// <summary>
    /// AddEnvelopeDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AddEnvelopeDialog : Window
    {
        public AddEnvelopeDialog()
        {
            InitializeComponent();
        }
    }
}
