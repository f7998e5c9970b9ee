/*
 * Drives a dialog in which the user picks, for each MIDI file, which channels to convert.
 * Initialize receives a map of file name to channel-number flags and wraps each entry in a
 * ConvertMidiSettingItem. That item turns its flags into a one-row DataTable for the grid and a
 * parallel list of ChannelItem objects. Clicking a grid cell flips both copies of that flag
 * together. OK checks the ChannelItems counts against the GM and percussion limits and then
 * rebuilds ConvertMidiDic from them, while Cancel leaves ConvertMidiDic null, so callers read it
 * after the dialog closes to get the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
    public class ConvertMidChannelSettingViewModel : ViewModelBase
    {
        public ConvertMidChannelSettingViewModel()
        {
            InitializeTest();
        }

        /// <summary>
        /// Fills the list with five sample files at construction: file i gets channels 1 through
        /// 3*i, all set to convert, so MyMid_5.mid has 15 channels. Initialize clears these before
        /// loading real data.
        /// </summary>
        private void InitializeTest()
        {
            for (int i = 1; i <= 5; i++)
            { 
                var convertMidiSettingItem = new ConvertMidiSettingItem();
                convertMidiSettingItem.MidiName = "MyMid_" + i.ToString() + ".mid";
                var dic = new Dictionary<int, bool>();
                for (int j = 0; j < i * 3; j++)
                {
                    dic.Add(j + 1, true);
                }
                convertMidiSettingItem.ConvertChannels = dic;

                _convertMidiSettingItems.Add(convertMidiSettingItem);
            }
        }

        /// <summary>
        /// The highest number of converted non-percussion channels a file may have; every channel
        /// except Ch10 counts toward it.
        /// </summary>
        private int _gmChannelMaxCount = 4;
        public int GmChannelMaxCount
        {
            get { return _gmChannelMaxCount; }
            set { _gmChannelMaxCount = value; }
        }

        /// <summary>
        /// The highest number of converted Ch10 channels a file may have.
        /// </summary>
        private int _percChannelMaxCount = 1;
        public int PercChannelMaxCount
        {
            get { return _percChannelMaxCount; }
            set { _percChannelMaxCount = value; }
        }

        /// <summary>
        /// Holds the dialog's result. It is null until OK passes validation, and Cancel and
        /// Initialize set it back to null.
        /// </summary>
        private Dictionary<string, Dictionary<int, bool>> _convertMidiDic;
        public Dictionary<string, Dictionary<int, bool>> ConvertMidiDic
        {
            get { return _convertMidiDic; }
        }

        /// <summary>
        /// Builds an error text instead of showing it. One block lists files with no channel
        /// selected and another lists files over the GM limit, with a blank line between them. It
        /// returns an empty string when nothing is wrong or there are no files. Percussion counts
        /// are not checked here.
        /// </summary>
        private string ValidateConvertMaxChannelCount()
        {
            string strMessage = string.Empty;
            List<string> midiNameList0 = new List<string>();
            List<string> midiNameList1 = new List<string>();

            if (_convertMidiSettingItems.Count > 0)
            {
                foreach (var item in _convertMidiSettingItems)
                {
                    int checkedGmChannelCount = 0;
                    int checkedPercChannelCount = 0;
                    foreach (var channelItem in item.ChannelItems)
                    {
                        if (channelItem.IsConverted)
                        {
                            if (channelItem.Channel != "Ch10")
                            {
                                checkedGmChannelCount++;
                            }
                            else
                            {
                                checkedPercChannelCount++;
                            }
                        }
                    }
                    if (checkedGmChannelCount + checkedPercChannelCount <= 0)
                    {
                        midiNameList0.Add(item.MidiName);
                    }
                    else if (checkedGmChannelCount > _gmChannelMaxCount)
                    { 
                        midiNameList1.Add(item.MidiName);
                    }
                }
                
                if (midiNameList0.Count > 0)
                {
                    // The message text is looked up by ID, and the file names follow it one per
                    // line.
                    var tmpstr = Service.MessageService.GetMessage(68);
                    foreach (var item in midiNameList0)
                    {
                        tmpstr = tmpstr + "\r\n" + item;
                    }
                    strMessage = strMessage + tmpstr + "\r\n";
                }

                if (midiNameList1.Count > 0)
                {
                    var tmpstr = Service.MessageService.GetMessage(1034, new string[] { _gmChannelMaxCount.ToString() });
                    foreach (var item in midiNameList1)
                    {
                        tmpstr = tmpstr + "\r\n" + item;
                    }
                    if (strMessage != string.Empty) { strMessage += "\r\n"; }
                    strMessage = strMessage + tmpstr;
                }
            }

            return strMessage;
        }

        /// <summary>
        /// Checks each file in order and stops at the first one that fails, reporting it in an
        /// error box. It returns true only when every file passes.
        /// </summary>
        private bool ValidateConvertMaxChannelCount2()
        {
            bool isConvert = true;
            List<string> midiNameList0 = new List<string>();
            List<string> midiNameList1 = new List<string>();

            if (_convertMidiSettingItems.Count > 0)
            {
                foreach (var item in _convertMidiSettingItems)
                {
                    int checkedGmChannelCount = 0;
                    int checkedPercChannelCount = 0;
                    foreach (var channelItem in item.ChannelItems)
                    {
                        if (channelItem.IsConverted)
                        {
                            if (channelItem.Channel != "Ch10")
                            {
                                checkedGmChannelCount++;
                            }
                            else
                            {
                                checkedPercChannelCount++;
                            }
                        }
                    }
                    // A file fails when nothing is selected, when its total exceeds both limits
                    // combined, or when GM or percussion alone is over its own limit. With limits
                    // 4 and 1, selecting Ch1 to Ch5 gives a GM count of 5, which fails even though
                    // the total of 5 is within the combined limit of 5.
                    if (checkedGmChannelCount + checkedPercChannelCount <= 0)
                    {
                        isConvert = false;
                    }
                    if (checkedGmChannelCount + checkedPercChannelCount > (_gmChannelMaxCount + _percChannelMaxCount))
                    {
                        // over all
                        isConvert = false;
                    }
                    if (checkedGmChannelCount > _gmChannelMaxCount)
                    {
                        // over gm
                        isConvert = false;
                    }
                    if (checkedPercChannelCount > _percChannelMaxCount)
                    {
                        // over perc
                        isConvert = false;
                    }
                    if (!isConvert)
                    {
                        // The message always gets the file name and the combined limit, whichever
                        // rule failed.
                        string[] args = { item.MidiName, (_gmChannelMaxCount + _percChannelMaxCount).ToString() };
                        var message = Service.MessageService.GetMessage(2007, args);
                        MessageBox.Show(message, "Q-MIDI",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    }
                }
            }

            return isConvert;
        }

        private RelayCommand<Window> _ok;
        /// <summary>
        /// Gets the OkCommand.
        /// </summary>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok
                    ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        private void ExecuteOk(Window window)
        {
            // On failure the dialog stays open and ConvertMidiDic is not rebuilt, so the user can
            // adjust the selection.
            if (!ValidateConvertMaxChannelCount2())
            {
                return;
            }

            // The result is rebuilt from ChannelItems rather than the DataTable, since the click
            // handler updates both. Each key is a file name, so two items with the same MidiName
            // would make Add throw.
            _convertMidiDic = new Dictionary<string, Dictionary<int, bool>>();
            foreach (var midiSettingItem in _convertMidiSettingItems)
            {
                var subDic = new Dictionary<int, bool>();
                foreach (var ch in midiSettingItem.ChannelItems)
                {
                    var ch2 = -1;
                    // Turns names like "Ch10" back into 10. A name that does not parse as a number
                    // after "Ch" is removed is left out of the result.
                    if (int.TryParse(ch.Channel.Replace("Ch", ""), out ch2))
                    {
                        subDic.Add(ch2, ch.IsConverted);
                    }
                }
                _convertMidiDic.Add(midiSettingItem.MidiName, subDic);
            }

            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private RelayCommand<Window> _cancel;
        /// <summary>
        /// Gets the CancelCommand
        /// </summary>
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel
                    ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        private void ExecuteCancel(Window window)
        {
            // Clearing the result lets the caller tell a cancelled dialog from a confirmed one
            // even without DialogResult.
            _convertMidiDic = null;

            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        private List<ConvertMidiSettingItem> _convertMidiSettingItems = new List<ConvertMidiSettingItem>();
        public List<ConvertMidiSettingItem> ConvertMidiSettingItems
        {
            get { return _convertMidiSettingItems; }
            set 
            {
                // The comparison is by reference, so Clear and Add on the current list raise no
                // notification, which is why Initialize raises it by hand.
                if (_convertMidiSettingItems == value) return;
                _convertMidiSettingItems = value;
                RaisePropertyChanged("ConvertMidiSettingItems");
            }
        }

        /// <summary>
        /// Loads the dialog from a map of file name to channel flags, replacing any earlier items,
        /// and widens the window to fit the file with the most channels. Each item keeps the
        /// caller's dictionary itself, not a copy.
        /// </summary>
        public void Initialize(Dictionary<string, Dictionary<int, bool>> midDic)
        {
            int maxDicCount = 0;
            _convertMidiDic = null;
            _convertMidiSettingItems.Clear();
            foreach (var item in midDic)
            {
                var convertMidiSettingItem = new ConvertMidiSettingItem();
                convertMidiSettingItem.MidiName = item.Key;
                convertMidiSettingItem.ConvertChannels = item.Value;
                _convertMidiSettingItems.Add(convertMidiSettingItem);

                if (item.Value.Count > maxDicCount) { maxDicCount = item.Value.Count; }
            }
            RaisePropertyChanged("ConvertMidiSettingItems");

            // The width allows 58 units per channel column. With 6 channels the width becomes 348,
            // which is above the 320 default; 5 channels give 290 and leave it unchanged. MinWidth
            // only grows across calls.
            var minWidth = 58 * maxDicCount;
            if (minWidth > _minWidth)
            {
                MinWidth = minWidth;
            }
        }

        private double _minWidth = 320;
        public double MinWidth
        {
            get { return _minWidth; }
            set
            {
                if (_minWidth == value) return;
                _minWidth = value;
                RaisePropertyChanged("MinWidth");
            }
        }
    }

    /// <summary>
    /// Holds one channel's convert flag as read by validation and by OK. Channel holds the "Ch"
    /// plus number form, such as "Ch10", and new items default to converted.
    /// </summary>
    public class ChannelItem : ObservableObject
    {
        public ChannelItem()
        { }

        private string _channel = string.Empty;
        public string Channel
        {
            get { return _channel; }
            set
            {
                if (_channel == value) return;
                _channel = value;
                this.RaisePropertyChanged("Channel");
            }
        }

        private bool _isConverted = true;
        public bool IsConverted
        {
            get { return _isConverted; }
            set 
            {
                if (_isConverted == value) return;
                _isConverted = value;
                this.RaisePropertyChanged("IsConverted");
            }
        }
    }

    /// <summary>
    /// Represents one MIDI file's row in the dialog. It holds the file's channel flags in two forms
    /// that must stay in step: a one-row DataTable whose columns the grid shows, and the
    /// ChannelItems list. Both are rebuilt whenever ConvertChannels is assigned.
    /// </summary>
    public class ConvertMidiSettingItem : ObservableObject
    {
        public ConvertMidiSettingItem()
        { }

        private string _midiName = string.Empty;
        public string MidiName
        {
            get { return _midiName; }
            set
            {
                if (_midiName == value) return;
                _midiName = value;
                this.RaisePropertyChanged("MidiName");
            }
        }

        private Dictionary<int, bool> _convertChannels;
        public Dictionary<int, bool> ConvertChannels
        {
            get { return _convertChannels; }
            set 
            { 
                // The setter has no equality check, so assigning even the same dictionary rebuilds
                // the table and the list; assigning null makes the rebuild throw.
                _convertChannels = value;
                InitialDataView();
            }
        }

        private DataTable _dataTable;
        private DataView _dataView;
        private int _convertCountMax = 4;

        public DataView DataView
        {
            get { return _dataView; }
            set 
            {
                if (_dataView == value) return;
                _dataView = value;
                RaisePropertyChanged("DataView");
            }
        }

        public DataTable DataTable
        {
            get { return _dataTable; }
            set 
            {
                if (_dataTable == value) return;
                _dataTable = value;
                RaisePropertyChanged("DataTable");
            }
        }

        private void InitialDataView()
        { 
            // Each channel becomes a Boolean column named "Ch" plus its number and captioned with
            // the bare number, and the channel's flag becomes the column default.
            _dataTable = new DataTable();
            foreach (var col in _convertChannels)
            {
                DataColumn column = new DataColumn();
                column.DataType = System.Type.GetType("System.Boolean");
                column.ColumnName = "Ch" + col.Key.ToString();
                column.Caption = col.Key.ToString();
                column.AutoIncrement = false;
                column.Unique = false;
                column.DefaultValue = col.Value;

                _dataTable.Columns.Add(column);
            }

            // The single row is added only to pick up those defaults, so it holds every flag in
            // column order.
            DataRow dr = _dataTable.NewRow();
            _dataTable.Rows.Add(dr);

            DataView = _dataTable.DefaultView;

            _channelItems = new List<ChannelItem>();
            // This enumerates the same dictionary a second time, so ChannelItems[i] matches table
            // column i, and the click handler depends on that match.
            foreach (var col in _convertChannels)
            {
                var channelItem = new ChannelItem();
                channelItem.Channel = "Ch" + col.Key.ToString();
                channelItem.IsConverted = col.Value;
                _channelItems.Add(channelItem);
            }
        }

        private RelayCommand<MouseButtonEventArgs> _mouseLeftButtonDown;
        /// <summary>
        /// Gets the MouseLeftButtonDownCommand.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MouseLeftButtonDownCommand
        {
            get
            {
                return _mouseLeftButtonDown
                    ?? (_mouseLeftButtonDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMouseLeftButtonDown));
            }
        }

        /// <summary>
        /// The command to be executed.
        /// </summary>
        private void ExecuteMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The click must come from the DataGrid itself. Anything else, or a click with no
            // current column, is ignored.
            var dg = e.Source as System.Windows.Controls.DataGrid;
            if (dg == null)
            {
                return;
            }
            var currentCell = dg.CurrentCell;
            if (currentCell.Column == null)
            {
                return;
            }
            var cell = dg.CurrentCell;
            var column = dg.CurrentCell.Column;
            // The grid column's position is used as an index into both the row's values and
            // ChannelItems, which assumes the grid shows the table's columns in their original
            // order.
            var idx = dg.Columns.IndexOf(column);
            if (idx == -1)
            {
                return;
            }
            
            var datarow = _dataTable.Rows[0];
            var value = (bool)datarow.ItemArray[idx];
            // ItemArray returns a copy, so the flipped value has to be written back by assigning a
            // whole new array.
            var list = datarow.ItemArray.ToList();
            list[idx] = !value;
            datarow.ItemArray = list.ToArray();
            _channelItems[idx].IsConverted = !value;

            // This is raised so the grid refreshes its view of the changed row.
            RaisePropertyChanged("DataView");
        }

        private List<ChannelItem> _channelItems;
        public List<ChannelItem> ChannelItems
        {
            get { return _channelItems; }
            set 
            {
                if (_channelItems == value) return;
                _channelItems = value;
                RaisePropertyChanged("ChannelItems");
            }
        }
    }
}
