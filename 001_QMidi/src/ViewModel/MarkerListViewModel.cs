/*
 * Backs the marker grid dialog, and InitialMarkerList must run first. It loads cloned rows and
 * stores the NormalMidiFile that is used later. SelectionChangedCommand keeps the grid's selected
 * items, which HasSelectedMidiMarker and DeleteMarkerCommand read in order to remove rows.
 * OkCommand rewrites the AbsoluteTime of every remaining row through MidiUtility.MbtToTick and
 * then closes with DialogResult true. CancelCommand closes with false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Audio.Midi;
using Q_Midi.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// The marker list dialog: every marker of the MIDI file in one grid, where text, position and
    /// remark are edited and markers deleted together. The rows are copies, so Cancel changes
    /// nothing; OK turns each row's measure, beat and tick back into its absolute time.
    /// </summary>
    public class MarkerListViewModel : ViewModelBase
    {
        /// <summary>
        /// These are the rows shown in the grid. InitialMarkerList fills it with clones, so
        /// deletions and edits here stay off the caller's list.
        /// </summary>
        private ObservableCollection<MidMarker> _midiMarkers = new ObservableCollection<MidMarker>();
        private NormalMidiFile _midiDataBase;
        private IcSeries _icSeries = IcSeries.NY7;
        private bool _supportMultiMarkerType;
        /// <summary>
        /// A live reference to the DataGrid's SelectedItems, taken on each selection change; it is
        /// null until the first change.
        /// </summary>
        private IList _selectedMidiMarkers;
        private RelayCommand<SelectionChangedEventArgs> _selectionChanged;
        private RelayCommand _deleteMarker;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        public MarkerListViewModel()
        {
        }

        /// <summary>
        /// The collection is cleared before it is refilled, so calling this again replaces the rows
        /// rather than appending to them.
        /// </summary>
        public void InitialMarkerList(List<MidMarker> markers, NormalMidiFile midiDataBase)
        {
            _midiDataBase = midiDataBase;
            _midiMarkers.Clear();
            foreach (MidMarker marker in markers)
            {
                _midiMarkers.Add(marker.Clone());
            }
            RaisePropertyChanged("MidiMarkers");
        }

        public ObservableCollection<MidMarker> MidiMarkers
        {
            get { return _midiMarkers; }
        }

        public IcSeries IcSeries
        {
            get { return _icSeries; }
            set
            {
                if (_icSeries == value)
                {
                    return;
                }
                _icSeries = value;
                RaisePropertyChanged("IcSeries");
            }
        }

        public bool SupportMultiMarkerType
        {
            get { return _supportMultiMarkerType; }
            set
            {
                if (_supportMultiMarkerType == value)
                {
                    return;
                }
                _supportMultiMarkerType = value;
                RaisePropertyChanged("SupportMultiMarkerType");
            }
        }

        /// <summary>
        /// False before any selection change and whenever the grid has nothing selected;
        /// ExecuteDeleteMarker then does nothing.
        /// </summary>
        public bool HasSelectedMidiMarker
        {
            get { return _selectedMidiMarkers != null && _selectedMidiMarkers.Count > 0; }
        }

        public RelayCommand<SelectionChangedEventArgs> SelectionChangedCommand
        {
            get
            {
                return _selectionChanged ?? (_selectionChanged = new RelayCommand<SelectionChangedEventArgs>(ExecuteSelectionChanged));
            }
        }

        public RelayCommand DeleteMarkerCommand
        {
            get
            {
                return _deleteMarker ?? (_deleteMarker = new RelayCommand(ExecuteDeleteMarker));
            }
        }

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

        private void ExecuteSelectionChanged(SelectionChangedEventArgs e)
        {
            // Only a DataGrid source updates the selection; events from any other control leave it
            // as it was.
            DataGrid dataGrid = e.Source as DataGrid;
            if (dataGrid != null)
            {
                _selectedMidiMarkers = dataGrid.SelectedItems;
                RaisePropertyChanged("HasSelectedMidiMarker");
            }
        }

        private void ExecuteDeleteMarker()
        {
            if (!HasSelectedMidiMarker)
            {
                return;
            }
            // The selection is copied to a list first, because removing rows from the bound
            // collection can change the grid's SelectedItems during the loop.
            List<MidMarker> markers = _selectedMidiMarkers.OfType<MidMarker>().ToList();
            foreach (MidMarker marker in markers)
            {
                _midiMarkers.Remove(marker);
            }
            // Raised again so anything bound to HasSelectedMidiMarker reads it afresh once the
            // selected rows are gone.
            RaisePropertyChanged("HasSelectedMidiMarker");
        }

        private void ExecuteOk(Window window)
        {
            // Without a NormalMidiFile nothing is converted, and rows keep their earlier
            // AbsoluteTime even if their Measure, Beat or Tick was edited.
            if (_midiDataBase != null)
            {
                foreach (MidMarker marker in _midiMarkers)
                {
                    marker.AbsoluteTime = MidiUtility.MbtToTick(_midiDataBase, marker.Measure, marker.Beat, marker.Tick);
                }
            }
            // A null window only skips closing; the row changes made above are kept either way.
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
