/*
 * Runs the condition dialog for CPU-loading estimates, and Initialize must be called before the
 * dialog is shown. Initialize replaces the rows with clones of the given estimates, which the grid
 * then edits using values from three fixed option lists. OkCommand copies the rows into
 * EditEstimations and closes with DialogResult true. CancelCommand closes with false and leaves
 * EditEstimations as it was, which is null on a fresh instance.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Edits the conditions of the CPU-loading estimations of MIDI files. The rows are copies, so
    /// Cancel leaves the given estimations as they were; OK hands the edited copies back through
    /// EditEstimations.
    /// </summary>
    public class MidiEstimateCpuLoadingConditionViewModel : ViewModelBase
    {
        /// <summary>
        /// The rows bound to the grid; only Initialize fills it.
        /// </summary>
        private ObservableCollection<MidiCpuLoadingEstimation> _estimations = new ObservableCollection<MidiCpuLoadingEstimation>();
        private ObservableCollection<double> _highClockFrequencies;
        private ObservableCollection<int> _channelCounts;
        private ObservableCollection<double> _sampleRates;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        public MidiEstimateCpuLoadingConditionViewModel()
        {
            // Fixed choices offered for each row. The defaults of MidiCpuLoadingEstimation
            // (16000000, 8 and 24000) appear in them, so a fresh row matches one of the options.
            _highClockFrequencies = new ObservableCollection<double>() { 12000000d, 16000000d, 24000000d, 32000000d };
            _channelCounts = new ObservableCollection<int>() { 4, 8, 12, 16 };
            _sampleRates = new ObservableCollection<double>() { 16000d, 24000d, 32000d };
        }

        public void Initialize(List<MidiCpuLoadingEstimation> estimations)
        {
            // Cleared first, so a second call replaces the rows instead of appending to them.
            _estimations.Clear();
            foreach (MidiCpuLoadingEstimation estimation in estimations)
            {
                _estimations.Add(estimation.Clone());
            }
            RaisePropertyChanged("Estimations");
        }

        public ObservableCollection<MidiCpuLoadingEstimation> Estimations
        {
            get { return _estimations; }
        }

        public ObservableCollection<double> HighClockFrequencies
        {
            get { return _highClockFrequencies; }
        }

        public ObservableCollection<int> ChannelCounts
        {
            get { return _channelCounts; }
        }

        public ObservableCollection<double> SampleRates
        {
            get { return _sampleRates; }
        }

        /// <summary>
        /// The edited estimations, set when the dialog is closed with OK.
        /// </summary>
        public List<MidiCpuLoadingEstimation> EditEstimations { get; private set; }

        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        private void ExecuteOk(Window window)
        {
            // A new list holding the same row objects the grid edited, so later changes to the
            // Estimations collection itself do not alter it.
            EditEstimations = new List<MidiCpuLoadingEstimation>(_estimations);
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }
    }
}
