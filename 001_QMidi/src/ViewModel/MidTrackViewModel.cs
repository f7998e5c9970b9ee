using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MidTrackViewModel : ViewModelBase
    {
        /// <summary>
        /// Initializes a new instance of the MidTrackViewModel class.
        /// </summary>
        public MidTrackViewModel()
        {
        }
    }
}
