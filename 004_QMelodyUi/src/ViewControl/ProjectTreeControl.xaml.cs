/*
 * WPF user control code-behind with no logic beyond loading its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace QMelody.Ui.ViewControl
{
    /// <summary>
    /// ProjectTreeControl.xaml 的交互逻辑
    /// </summary>
    public partial class ProjectTreeControl : UserControl
    {
        public ProjectTreeControl()
        {
            // Builds the markup's element tree; skipping it leaves the control without content.
            InitializeComponent();
        }
    }
}
