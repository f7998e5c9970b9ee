/*
 * Builds the user control from its XAML through InitializeComponent; the control adds no code of
 * its own.
 */
using System.Windows.Controls;

namespace QMelody.Ui.ViewControl
{
    /// <summary>
    /// InsertMarkControl.xaml 的交互逻辑
    /// </summary>
    public partial class InsertMarkControl : UserControl
    {
        public InsertMarkControl()
        {
            InitializeComponent();
        }
    }
}
