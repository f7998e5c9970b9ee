/*
 * Holds the per-file inputs and the output of one CPU-loading estimate. Each setter raises a
 * change notification only when the value differs, so grid bindings update in place. The defaults
 * (selected, 16000000, 8 channels, 24000) are among the choices the condition dialog offers. Clone
 * gives that dialog an editable copy that shares the same MidFile reference and carries every
 * other value across.
 */
using System.IO;
using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// The conditions of one MIDI file's CPU-loading estimation (NX1 high clock, MIDI channels,
    /// output sample rate and the list file the note sections are written to) and its result.
    /// </summary>
    public class MidiCpuLoadingEstimation : ObservableObject
    {
        /// <summary>
        /// Fixed at construction and has no setter, so FileName never needs a change notification.
        /// </summary>
        private MidFile _midFile;
        private bool _isSelected = true;
        private double _highClockFrequency = 16000000d;
        private int _channelCount = 8;
        private double _sampleRate = 24000d;
        private string _listFile = string.Empty;
        /// <summary>
        /// Starts at 0 and changes only through its setter or through Clone.
        /// </summary>
        private double _cpuLoading;

        public MidiCpuLoadingEstimation(MidFile midFile)
        {
            _midFile = midFile;
        }

        public MidFile MidFile
        {
            get { return _midFile; }
        }

        public string FileName
        {
            // Path.GetFileName drops the directory, so a path ending in songs\a.mid gives a.mid;
            // with no MidFile the column shows an empty string.
            get { return _midFile == null ? string.Empty : Path.GetFileName(_midFile.FilePath); }
        }

        /// <summary>
        /// Whether this file is estimated.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        public double HighClockFrequency
        {
            get { return _highClockFrequency; }
            set
            {
                if (_highClockFrequency == value)
                {
                    return;
                }
                _highClockFrequency = value;
                RaisePropertyChanged("HighClockFrequency");
            }
        }

        public int ChannelCount
        {
            get { return _channelCount; }
            set
            {
                if (_channelCount == value)
                {
                    return;
                }
                _channelCount = value;
                RaisePropertyChanged("ChannelCount");
            }
        }

        public double SampleRate
        {
            get { return _sampleRate; }
            set
            {
                if (_sampleRate == value)
                {
                    return;
                }
                _sampleRate = value;
                RaisePropertyChanged("SampleRate");
            }
        }

        /// <summary>
        /// Path of the list file of the note sections; empty writes none.
        /// </summary>
        public string ListFile
        {
            get { return _listFile; }
            set
            {
                if (_listFile == value)
                {
                    return;
                }
                _listFile = value;
                RaisePropertyChanged("ListFile");
            }
        }

        /// <summary>
        /// Highest CPU loading found, in percent.
        /// </summary>
        public double CpuLoading
        {
            get { return _cpuLoading; }
            set
            {
                if (_cpuLoading == value)
                {
                    return;
                }
                _cpuLoading = value;
                RaisePropertyChanged("CpuLoading");
            }
        }

        /// <summary>
        /// CpuLoading is copied too, so the copy shows the last result until a new estimate
        /// overwrites it.
        /// </summary>
        public MidiCpuLoadingEstimation Clone()
        {
            // The initializer runs each setter on the new object. Values equal to the defaults
            // skip their notification, which has no effect because nothing listens to the new
            // object yet.
            return new MidiCpuLoadingEstimation(_midFile)
            {
                IsSelected = _isSelected,
                HighClockFrequency = _highClockFrequency,
                ChannelCount = _channelCount,
                SampleRate = _sampleRate,
                ListFile = _listFile,
                CpuLoading = _cpuLoading
            };
        }
    }
}
