/*
 * Code-behind that only builds the window's XAML content; any behavior lives in the markup or its
 * bound data.
 */
using System.Windows;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for MidiEstimateCpuLoadingConditionWindow.xaml
    /// </summary>
    public partial class MidiEstimateCpuLoadingConditionWindow : Window
    {
        public MidiEstimateCpuLoadingConditionWindow()
        {
            InitializeComponent();
        }
    }
}
