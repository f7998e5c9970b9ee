/*
 * Exposes the project's MIDI list and chip series, taken from a shared UiDataService, to a
 * DataGrid and keeps them in step with the service. The constructor subscribes to the service's
 * project-change and series-change events and copies the current values; both handlers simply read
 * IcSeries and MidiList again. Each IcSeries assignment recomputes the three column visibility
 * flags, which are all true only for Ny5B5C. When a Channel cell starts editing, the channel
 * choices are rebuilt from that row's TrackCount.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Service;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// MIDI设置列表VM
    /// </summary>
    public class MidiSettingListViewModel : ViewModelBase
    {
        #region [自定义字段]

        bool _isInstMessageVisible;
        bool _isTempoMessageVisible;
        bool _isChannelVisible;

        IcSeries _icSeries;
        ObservableCollection<MidiModel> _midiList;
        List<int> _channelComboBoxList;
        RelayCommand<DataGridBeginningEditEventArgs> _dataGridBeginningEditCommand;

        #endregion

        #region [构造函数]

        /// <summary>
        /// 构造函数
        /// </summary>
        public MidiSettingListViewModel(UiDataService dataService)
        {
            DataService = dataService;
            // The handlers are attached before the first read, so any later project or series
            // change from the service also reaches this view model.
            DataService.ChangeProjectSource += DataService_ChangeProjectSource;
            DataService.ChangedIcSeries += DataService_ChangedIcSeries;

            IcSeries = DataService.IcSeries;
            MidiList = DataService.MidiList;
        }

        /// <summary>
        /// The ic argument is not used; the series is read from the service, like in the
        /// project-change handler.
        /// </summary>
        private void DataService_ChangedIcSeries(object sender, Enum.IcSeries ic)
        {
            IcSeries = DataService.IcSeries;
            // The list is assigned again even if the reference is unchanged, which raises MidiList
            // notification and rebinds the grid.
            MidiList = DataService.MidiList;
        }

        private void DataService_ChangeProjectSource(object sender)
        {
            IcSeries = DataService.IcSeries;
            MidiList = DataService.MidiList;
        }

        #endregion

        #region [Field]
        private UiDataService DataService { get; set; }

        public IcSeries IcSeries
        {
            get
            {
                return _icSeries;
            }
            set
            {
                _icSeries = value;
                // Visibility flags are updated before the IcSeries notification, so the columns
                // are already set when the view reacts to the new series.
                CheckColumnVisible(value);
                RaisePropertyChanged("IcSeries");
            }
        }

        public ObservableCollection<MidiModel> MidiList
        {
            get
            {
                return _midiList;
            }
            set
            {
                _midiList = value;
                RaisePropertyChanged("MidiList");
            }
        }

        public bool IsInstMessageVisible
        {
            get
            {
                return _isInstMessageVisible;
            }
            set
            {
                _isInstMessageVisible = value;
                RaisePropertyChanged("IsInstMessageVisible");
            }
        }

        public bool IsTempoMessageVisible
        {
            get
            {
                return _isTempoMessageVisible;
            }
            set
            {
                _isTempoMessageVisible = value;
                RaisePropertyChanged("IsTempoMessageVisible");
            }
        }

        public bool IsChannelVisible
        {
            get
            {
                return _isChannelVisible;
            }
            set
            {
                _isChannelVisible = value;
                RaisePropertyChanged("IsChannelVisible");
            }
        }

        public List<int> ChannelComboBoxList
        {
            get
            {
                return _channelComboBoxList;
            }
            set
            {
                _channelComboBoxList = value;
                RaisePropertyChanged("ChannelComboBoxList");
            }
        }

        #endregion

        #region [按钮Event]
        /// <summary>
        /// DataGrid开始编辑 Command
        /// </summary>
        public ICommand DataGridBeginningEditCommand
        {
            get
            {
                if (_dataGridBeginningEditCommand == null)
                    _dataGridBeginningEditCommand = new RelayCommand<DataGridBeginningEditEventArgs>(
                        execute: e => DataGridBeginningEditEvent(e)
                        , keepTargetAlive: false);

                return _dataGridBeginningEditCommand;
            }
        }

        /// <summary>
        /// DataGrid开始编辑Event
        /// </summary>
        private void DataGridBeginningEditEvent(DataGridBeginningEditEventArgs e)
        {
            // The column is matched by its header text, case-insensitively. A header of "Channel"
            // matches, but a renamed or translated header would skip this branch. A null header
            // would make ToString throw.
            string header = e.Column.Header.ToString().ToLower();
            if (header == "channel")
            {
                var dataItem = e.Row.Item as MidiModel;
                // Rows that are not MidiModel, such as a placeholder row, get no channel list.
                if (dataItem == null) return;
                List<int> pairs = new List<int>();
                // A row with a TrackCount of 4 gives [1, 2, 3, 4], and 0 gives an empty list.
                for (int i = 1; i <= dataItem.TrackCount; i++)
                {
                    pairs.Add(i);
                }

                // All rows share one ChannelComboBoxList, so it always reflects the row that last
                // began editing.
                ChannelComboBoxList = pairs;
            }
        }

        private void CheckColumnVisible(IcSeries icSeries)
        {
            switch (icSeries)
            {
                // Only Ny5B5C shows the instrument message, tempo message and channel columns;
                // every other series hides all three.
                case IcSeries.Ny5B5C:
                    IsInstMessageVisible = true;
                    IsTempoMessageVisible = true;
                    IsChannelVisible = true;
                    break;
                default:
                    IsInstMessageVisible = false;
                    IsTempoMessageVisible = false;
                    IsChannelVisible = false;
                    break;
            }
        }

        #endregion
    }
}
