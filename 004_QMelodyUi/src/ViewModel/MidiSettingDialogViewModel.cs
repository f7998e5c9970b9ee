/*
 * Holds the values of a MIDI settings dialog: a track count, a channel choice and two message
 * flags. Setting TrackCount rebuilds ChannelList as the numbers 1 through that count, so the
 * channel options follow it; ChannelList has a private setter and changes only in this way. The OK
 * command closes the passed window with a true dialog result, and the entered values stay on the
 * properties.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// 设置MIDI弹窗VM
    /// </summary>
    public class MidiSettingDialogViewModel : ViewModelBase
    {
        #region [自定义字段]

        RelayCommand<Window> _okBtnCommand;

        /// <summary>
        /// Null until TrackCount is first assigned.
        /// </summary>
        IList _channelList;
        uint _trackCount;
        int _channelValue;
        bool _isInstMessage;
        bool _isTempoMessage;
        #endregion

        #region [构造函数]

        /// <summary>
        /// 构造函数
        /// </summary>
        public MidiSettingDialogViewModel()
        {

        }

        #endregion

        #region [Field]

        public IList ChannelList
        {
            get
            {
                return _channelList;
            }
            private set
            {
                _channelList = value;
                RaisePropertyChanged("ChannelList");
            }
        }

        public uint TrackCount
        {
            get
            {
                return _trackCount;
            }
            set
            {
                _trackCount = value;
                List<int> channelValue = new List<int>();
                // A TrackCount of 3 gives [1, 2, 3], and 0 gives an empty list.
                for (int i = 1; i <= value; i++)
                {
                    channelValue.Add(i);
                }
                // ChannelValue is not checked against the new list and keeps its current value.
                ChannelList = channelValue;
                RaisePropertyChanged("TrackCount");
            }
        }

        public int ChannelValue
        {
            get
            {
                return _channelValue;
            }
            set
            {
                _channelValue = value;
                RaisePropertyChanged("ChannelValue");
            }
        }

        public bool IsInstMessage
        {
            get
            {
                return _isInstMessage;
            }
            set
            {
                _isInstMessage = value;
                RaisePropertyChanged("IsInstMessage");
            }
        }

        public bool IsTempoMessage
        {
            get
            {
                return _isTempoMessage;
            }
            set
            {
                _isTempoMessage = value;
                RaisePropertyChanged("IsTempoMessage");
            }
        }

        #endregion

        #region [按钮Event]

        /// <summary>
        /// 确定 Command
        /// </summary>
        public ICommand OkButtonCommand
        {
            get
            {
                if (_okBtnCommand == null)
                    _okBtnCommand = new RelayCommand<Window>(
                        execute: e => OkClick(e)
                        , keepTargetAlive: false);

                return _okBtnCommand;
            }
        }

        /// <summary>
        /// 确定按钮Event
        /// </summary>
        private void OkClick(Window e)
        {
            var view = e;
            // A null window parameter makes OK do nothing.
            if (view == null) return;

            // Setting DialogResult ends the ShowDialog call with true and closes the window.
            view.DialogResult = true;
        }

        #endregion
    }
}
