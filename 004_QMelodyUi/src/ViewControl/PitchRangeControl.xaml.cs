/*
 * WPF user control code-behind whose only job is loading its XAML-defined layout.
 */
using System.Windows.Controls;
using System.Windows;

namespace QMelody.Ui.ViewControl
{
    /// <summary>
    /// PitchRangeControl.xaml 的交互逻辑
    /// </summary>
    public partial class PitchRangeControl : UserControl
    {
        public PitchRangeControl()
        {
            // Creates the elements declared in the XAML; without this call the control renders
            // empty.
            InitializeComponent();
        }
    }
}
