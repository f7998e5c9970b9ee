using GalaSoft.MvvmLight;
using System;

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
    public class MidiNotePropertiesViewModel : ViewModelBase
    {
        /// <summary>
        /// Initializes a new instance of the MidiNotePropertiesViewModel class.
        /// </summary>
        public MidiNotePropertiesViewModel()
        {
        }
        public Int64 AbsoluteTime
        {
            get;
            set;
        }
        public int Channel
        {
            get;
            set;
        }
        public int NoteNumber
        {
            get;
            set;
        }
        public int Velocity
        {
            get;
            set;
        }
        public int Duration
        {
            get;
            set;
        }
    }
}
