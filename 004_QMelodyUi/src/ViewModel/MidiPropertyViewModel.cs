/*
 * Decides whether the MIDI property panel is shown, using the chip series and the tree node
 * selected in the shared UiDataService. The constructor and each service event handler refresh
 * IcSeries or MidiModel and then recompute IsVisibility. IsVisibility needs both the Ny5B5C series
 * and a selected MIDI node, while ControlVisibility follows the series alone. The tempo command
 * reports a project change back to the service.
 */
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.TreeNode;
using QMelody.Ui.Service;
using System;
using QMelody.Ui.Utils;

namespace QMelody.Ui.ViewModel
{
    public class MidiPropertyViewModel : ViewModelBase
    {
        private MidiModel _midiModel;

        public MidiPropertyViewModel(UiDataService dataService)
        {
            DataService = dataService;

            DataService.ChangedProjectTreeNode += DataService_ChangedProjectTreeNode;
            DataService.ChangedIcSeries += DataService_ChangedIcSeries;
            DataService.ChangeProjectSource += DataService_ChangeProjectSource;

            IcSeries = DataService.IcSeries;
            CheckIsVisibility();

            ControlVisibility = IcSeries == Enum.IcSeries.Ny5B5C ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DataService_ChangeProjectSource(object sender)
        {
            IcSeries = DataService.IcSeries;
            // A new project source clears the selected MIDI node before the recomputation, so the
            // panel stays hidden until a MIDI node is chosen again.
            MidiModel = null;
            CheckIsVisibility();

            ControlVisibility = IcSeries == Enum.IcSeries.Ny5B5C ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DataService_ChangedIcSeries(object sender, IcSeries ic)
        {
            IcSeries = ic;
            CheckIsVisibility();

            ControlVisibility = IcSeries == Enum.IcSeries.Ny5B5C ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DataService_ChangedProjectTreeNode(object sender, ITreeNode node)
        {
            // A node that is not a MidiModel becomes null, which hides the panel.
            MidiModel model = node as MidiModel;

            MidiModel = model;
            CheckIsVisibility();
        }

        private void CheckIsVisibility()
        {
            // True only for the Ny5B5C series with a MIDI node selected. IcSeries and MidiModel
            // must be updated before this is called.
            IsVisibility = IcSeries == Enum.IcSeries.Ny5B5C && MidiModel != null;
        }

        public UiDataService DataService { get; private set; }

        /// <summary>
        /// The private setter raises no change notification; the view sees series changes through
        /// IsVisibility and ControlVisibility.
        /// </summary>
        public IcSeries IcSeries { get; private set; }

        public MidiModel MidiModel
        {
            get { return _midiModel; }
            set
            {
                _midiModel = value;
                RaisePropertyChanged("MidiModel");
            }
        }

        private bool _isVisibility;

        public bool IsVisibility
        {
            get { return _isVisibility; }
            set
            {
                _isVisibility = value;
                RaisePropertyChanged("IsVisibility");
            }
        }

        private Visibility _controlVisibility;

        public Visibility ControlVisibility
        {
            get { return _controlVisibility; }
            set
            {
                _controlVisibility = value;
                RaisePropertyChanged("ControlVisibility");
            }
        }

        #region Command Event

        private RelayCommand<RoutedEventArgs> _tempoMessageClickCommand;

        public ICommand TempoMessageClickCommand
        {
            get { return _tempoMessageClickCommand ?? (_tempoMessageClickCommand = new RelayCommand<RoutedEventArgs>(TempoClick)); }
        }

        private void TempoClick(RoutedEventArgs e)
        {
            // Passes this view model to the service's ProjectDirty, so clicking a tempo message
            // marks the project as changed.
            DataService.ProjectDirty(this);
        }
        #endregion
    }
}
