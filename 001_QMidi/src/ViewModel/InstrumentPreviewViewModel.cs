/*
 * Keeps a preview list with one row per subpatch of whatever is being edited: the pitch sections
 * of an instrument or the timbres of a percussion. The communicating service decides what is
 * edited, and project-service events about subpatch structure rebuild the whole list, while
 * closing, switching or merging files and clear-all empty it. Each rebuild unhooks the old rows,
 * builds new ones with the pitch-name choices and source-file names, and hooks their base-pitch
 * check. Choosing a pitch-section row is passed on to the communicating service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using GalaSoft.MvvmLight;
using Q_Midi.Converters;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 音色预览的视图模型：所编辑的乐器或打击乐的全部子音色，每个一行（SubpatchPreviewItem）。
    /// </summary>
    public class InstrumentPreviewViewModel : ViewModelBase
    {
        #region Fields

        private QMidiProjectService _projectService = null;
        private DialogService _dialogService = null;
        private CommunicatingService _communicatingService = null;

        /// <summary>
        /// At most one of these two is non-null: each edit event sets one and nulls the other, and
        /// Clear nulls both.
        /// </summary>
        private Instrument _instrument = null;
        private Percussion _percussion = null;
        /// <summary>
        /// This one instance is kept for the object's lifetime and refilled in place, so the
        /// getter-only property needs no change notification and bindings stay attached.
        /// </summary>
        private ObservableCollection<SubpatchPreviewItem> _subpatchPreviewItems = new ObservableCollection<SubpatchPreviewItem>();
        private SubpatchPreviewItem _selectedSubpatchPreviewItem = null;

        #endregion

        #region Constructor

        public InstrumentPreviewViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            _projectService = projectService;
            _projectService.ProjectClosed += ProjectService_ProjectClosed;
            _projectService.CurrentIdbChanged += ProjectService_CurrentIdbChanged;
            _projectService.PitchSectionAdded += ProjectService_SubpatchesChanged;
            _projectService.PitchSectionRemoved += ProjectService_SubpatchesChanged;
            _projectService.PitchSectionIndexChanged += ProjectService_SubpatchesChanged;
            _projectService.TimbreAdded += ProjectService_SubpatchesChanged;
            _projectService.TimbreRemoved += ProjectService_SubpatchesChanged;
            _projectService.InstrumentChanged += ProjectService_SubpatchesChanged;
            _projectService.PercussionChanged += ProjectService_SubpatchesChanged;

            _dialogService = dialogService;

            _communicatingService = communicatingService;
            _communicatingService.EditInstrument += CommunicatingService_EditInstrument;
            _communicatingService.EditPercussion += CommunicatingService_EditPercussion;
            _communicatingService.ClearAll += CommunicatingService_ClearAll;
            _communicatingService.IdbFileMerged += CommunicatingService_IdbFileMerged;
        }

        #endregion

        #region Properties

        public ObservableCollection<SubpatchPreviewItem> SubpatchPreviewItems
        {
            get { return _subpatchPreviewItems; }
        }

        /// <summary>
        /// Choosing a subpatch of an instrument selects it in the piano pitch editor.
        /// </summary>
        public SubpatchPreviewItem SelectedSubpatchPreviewItem
        {
            get { return _selectedSubpatchPreviewItem; }
            set
            {
                // Returning on the same value means a repeated assignment neither re-raises the
                // notification nor reports the pitch section again.
                if (_selectedSubpatchPreviewItem == value)
                {
                    return;
                }
                _selectedSubpatchPreviewItem = value;
                RaisePropertyChanged("SelectedSubpatchPreviewItem");

                // Timbre rows can be selected but are never reported, because only PitchSection
                // content is forwarded.
                if (_selectedSubpatchPreviewItem != null && _selectedSubpatchPreviewItem.Content is PitchSection pitchSection)
                {
                    _communicatingService.ReportSelectPitchSectionByInstrumentPreview(pitchSection);
                }
            }
        }

        #endregion

        #region Event Handler

        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            Clear();
        }

        private void ProjectService_CurrentIdbChanged(object sender, IdbFileEventArgs e)
        {
            Clear();
        }

        private void ProjectService_SubpatchesChanged(object sender, IdbFileEventArgs e)
        {
            // With nothing being edited a rebuild would only produce an empty list again, so the
            // work is skipped.
            if (_instrument != null || _percussion != null)
            {
                RefreshSubpatchPreviewItems();
            }
        }

        private void CommunicatingService_EditInstrument(object sender, EditInstrumentEventArgs e)
        {
            _instrument = e.EditInstrument;
            _percussion = null;
            RefreshSubpatchPreviewItems();
        }

        private void CommunicatingService_EditPercussion(object sender, EditPercussionEventArgs e)
        {
            _instrument = null;
            _percussion = e.EditPercussion;
            RefreshSubpatchPreviewItems();
        }

        private void CommunicatingService_ClearAll(object sender, EventArgs e)
        {
            Clear();
        }

        private void CommunicatingService_IdbFileMerged(object sender, IdbFileEventArgs e)
        {
            Clear();
        }

        /// <summary>
        /// A base pitch that another subpatch of the instrument already uses is refused.
        /// </summary>
        private void SubpatchPreviewItem_BasePitchChanging(object sender, SubpatchPreviewItemEventArgs e)
        {
            // If the sender is not a PitchSection, the cast yields null and the new base pitch
            // passes without any check.
            PitchSection pitchSection = sender as PitchSection;
            if (pitchSection != null && _projectService.GetInstrumentUsedBasePitch(pitchSection).Contains(e.BasePitch))
            {
                IdbFile idbFile = _projectService.GetCurrentIdbFile();
                Instrument instrument = _projectService.GetInstrumentByPitchSection(pitchSection);
                // The message gets the pitch name and the instrument's position in the current
                // file as three digits, so index 7 becomes "007", and an instrument IndexOf cannot
                // find gives "-001".
                string[] parameters = { PitchTable.GetPitchStringByIntFromExtendPitchTable(e.BasePitch), idbFile.Instruments.IndexOf(instrument).ToString("D3") };
                _dialogService.ShowMessageBox(MessageService.GetMessage(2014, parameters), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                // Setting Handled is how the refusal travels back to the row that raised the
                // event.
                e.Handled = true;
            }
        }

        #endregion

        #region Private Methods

        private void Clear()
        {
            _instrument = null;
            _percussion = null;
            RefreshSubpatchPreviewItems();
        }

        private void RefreshSubpatchPreviewItems()
        {
            foreach (SubpatchPreviewItem item in _subpatchPreviewItems)
            {
                // Old rows are unhooked before they are dropped so discarded items can no longer
                // call into this view model.
                item.BasePitchChanging -= SubpatchPreviewItem_BasePitchChanging;
            }
            _subpatchPreviewItems.Clear();
            // The field is set directly, skipping the setter, so clearing the selection reports
            // nothing to the communicating service; one notification is raised after the rebuild.
            _selectedSubpatchPreviewItem = null;

            List<string> pitches = new List<string>();
            // The bound is inclusive at both ends, and each pitch number becomes its display
            // string; every row later gets its own copies of this list.
            for (int pitch = PitchUtility.SupportedMinPitchNumber; pitch <= PitchUtility.SupportedMaxPitchNumber; pitch++)
            {
                pitches.Add(PitchTable.GetPitchStringByIntFromExtendPitchTable(pitch));
            }
            List<string> sourceFiles = new List<string>();
            foreach (WavFile wavFile in QMidiProjectService.SourceWavFiles)
            {
                sourceFiles.Add(wavFile.Name);
            }

            // Because only one of the two fields can be set, the order of these branches never
            // decides between them; with neither set the list stays empty.
            if (_instrument != null)
            {
                foreach (PitchSection pitchSection in _instrument.PitchSections)
                {
                    SubpatchPreviewItem item = CreateSubpatchPreviewItem(pitchSection, pitches, sourceFiles);
                    // Encoding items and head/tail samples are filled only after the row exists,
                    // read from the same content object the row wraps.
                    item.RefreshEncodeItems(pitchSection);
                    item.RefreshHeadTailSamples(pitchSection);
                    _subpatchPreviewItems.Add(item);
                }
            }
            else if (_percussion != null)
            {
                foreach (Timbre timbre in _percussion.Timbres)
                {
                    SubpatchPreviewItem item = CreateSubpatchPreviewItem(timbre, pitches, sourceFiles);
                    item.RefreshEncodeItems(timbre);
                    item.RefreshHeadTailSamples(timbre);
                    _subpatchPreviewItems.Add(item);
                }
            }

            // Raised once at the end so the view sees the null selection only after the new rows
            // are in place.
            RaisePropertyChanged("SelectedSubpatchPreviewItem");
        }

        /// <summary>
        /// Content is a PitchSection or a Timbre; the handler attached here stays hooked until the
        /// next rebuild removes it.
        /// </summary>
        private SubpatchPreviewItem CreateSubpatchPreviewItem(object content, List<string> pitches, List<string> sourceFiles)
        {
            // Each row gets separate collections so changes made through one row's choices do not
            // reach another row or the shared lists.
            SubpatchPreviewItem item = new SubpatchPreviewItem
            {
                Content = content,
                BasePitchItems = new ObservableCollection<string>(pitches),
                PitchItems = new ObservableCollection<string>(pitches),
                SourceFiles = new ObservableCollection<string>(sourceFiles)
            };
            item.BasePitchChanging += SubpatchPreviewItem_BasePitchChanging;
            return item;
        }

        #endregion
    }
}
