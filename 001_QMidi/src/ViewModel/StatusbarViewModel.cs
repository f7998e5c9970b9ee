/*
 * Backs a status bar that shows the sample rate, bit depth, channel layout, size and sample count
 * of one current WavFile. The constructor subscribes to events from the project service and the
 * communicating service. Most handlers pick a WavFile, or null, and pass it to
 * RefreshStatusBarContent, which copies its values into fields and raises change notifications for
 * all five string properties. While no file is held, each getter returns a localized label from
 * UiService.GetValueByKey, with an English fallback, instead of a value. Whether _wavFile is null
 * therefore decides between label mode and value mode for every property.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Q_Midi.Model;
using Q_Midi.Service;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.ViewModel
{
    public class StatusbarViewModel : ViewModelBase
    {
        /// <summary>
        /// Used both as an event source and, in RefreshStatusBarContent, to reopen a file whose
        /// sample data is missing.
        /// </summary>
        private QMidiProjectService _projectService;
        private CommunicatingService _communicatingService;
        /// <summary>
        /// 当前显示的Wav
        /// </summary>
        private WavFile _wavFile;
        /// <summary>
        /// 采样率
        /// </summary>
        private double _sampleRate;
        /// <summary>
        /// 位深度
        /// </summary>
        private int _bitDepth;
        /// <summary>
        /// 声道（1单声道，2双声道）
        /// </summary>
        private int _channels;
        /// <summary>
        /// 文件大小KB
        /// </summary>
        private double _audioSize;
        /// <summary>
        /// 时长
        /// </summary>
        private int _duration;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="projectService"></param>
        public StatusbarViewModel(QMidiProjectService projectService, CommunicatingService communicatingService)
        {
            _projectService = projectService;
            // Nothing is displayed until one of these events supplies a file, so right after
            // construction every property is in label mode.
            _projectService.WavChanged += ProjectService_WavChanged;
            _projectService.WavFileChanged += ProjectService_WavFileChanged;
            _projectService.WavFileRemoved += ProjectService_WavFileRemoved;

            _communicatingService = communicatingService;
            _communicatingService.ClearAll += CommunicatingService_ClearAll;
            _communicatingService.EditPitchSection += CommunicatingService_EditPitchSection;
            _communicatingService.EditTimbre += CommunicatingService_EditTimbre;
            _communicatingService.IdbFileMerged += CommunicatingService_IdbFileMerged;
            _communicatingService.WavInfoChanged += CommunicatingService_WavInfoChanged;
            _communicatingService.LanguageChanged += CommunicatingService_LanguageChanged;
        }
        /// <summary>
        /// 字波修改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectService_WavChanged(object sender, WavChangedEventArgs e)
        {
        }
        /// <summary>
        /// 文件变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectService_WavFileChanged(object sender, EditWavFileEventArgs e)
        {
            // Matches by FilePath only, then refreshes from the object already held in _wavFile
            // rather than from e.EditWavFile, so the bar picks up changes made to the shared
            // object.
            if (_wavFile != null && e.EditWavFile != null)
            {
                if (_wavFile.FilePath == e.EditWavFile.FilePath)
                {
                    this.RefreshStatusBarContent(_wavFile);
                }
            }
        }
        /// <summary>
        /// 文件移除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectService_WavFileRemoved(object sender, IdbFileEventArgs e)
        {
            // Only the first removed file is compared with the displayed one; an empty list
            // changes nothing, and a match sends the bar back to label mode.
            if (e.WavFiles.Count > 0)
            {
                WavFile wav = e.WavFiles[0];
                if (_wavFile != null)
                {
                    if (_wavFile.FilePath == wav.FilePath)
                    {
                        this.RefreshStatusBarContent(null);
                    }
                }
            }
        }
        /// <summary>
        /// 清空
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicatingService_ClearAll(object sender, EventArgs e)
        {
            // Clearing the project drops the displayed file, so all properties fall back to their
            // labels.
            RefreshStatusBarContent(null);
        }
        private void CommunicatingService_EditTimbre(object sender, EditTimbreEventArgs e)
        {
            // The bar switches to the timbre's source file; a null timbre or source leaves the
            // current display untouched.
            if (e.EditTimbre != null)
            {
                if (e.EditTimbre.SourceFile != null)
                {
                    this.RefreshStatusBarContent(e.EditTimbre.SourceFile);
                }
            }
        }
        private void CommunicatingService_EditPitchSection(object sender, EditPitchSectionEventArgs e)
        {
            if (e.EditPitchSection != null)
            {
                // Same rule as for timbres: only a non-null source file replaces what is shown.
                if (e.EditPitchSection.SourceFile != null)
                {
                    this.RefreshStatusBarContent(e.EditPitchSection.SourceFile);
                }
            }
        }
        private void CommunicatingService_IdbFileMerged(object sender, IdbFileEventArgs e)
        {
            // After a merge, nothing is displayed and the labels return.
            RefreshStatusBarContent(null);
        }
        private void CommunicatingService_WavInfoChanged(object sender, EditWavFileEventArgs e)
        {
            // Unlike WavFileChanged, this shows the given file even if it was not the one
            // displayed.
            if (e.EditWavFile != null)
            {
                this.RefreshStatusBarContent(e.EditWavFile);
            }
        }
        private void CommunicatingService_LanguageChanged(object sender, LanguageEventArgs e)
        {
            // No values change here; the notifications make bindings re-read the getters, which
            // look up the label, Mono and Stereo texts again in the new language.
            this.RaisePropertyChanged("Channels");
            this.RaisePropertyChanged("BitDepth");
            this.RaisePropertyChanged("SampleRate");
            this.RaisePropertyChanged("AudioSize");
            this.RaisePropertyChanged("Duration");
        }
        /// <summary>
        /// 刷新状态栏显示内容
        /// </summary>
        private void RefreshStatusBarContent(WavFile wavFile)
        {
            // A null argument clears only _wavFile and leaves the other fields stale, which is
            // harmless because every getter checks _wavFile first.
            _wavFile = wavFile;
            if (_wavFile != null)
            {
                _sampleRate = _wavFile.SampleRate;
                _bitDepth = _wavFile.BitsPerSample;
                _channels = _wavFile.Channels;

                // When the held file has no sample data, it is reopened from its path, and the new
                // SampleData and Samples are copied into the held object; if OpenWavFile returns
                // null, Samples is left as it was for the size calculation below.
                if (_wavFile.SampleData == null || _wavFile.SampleData.Length == 0)
                {
                    //删除操作时避免报错，需要重新读入音频数据
                    WavFile wav = _projectService.OpenWavFile(_wavFile.FilePath);
                    if (wav != null)
                    {
                        _wavFile.SampleData = wav.SampleData;
                        _wavFile.Samples = wav.Samples;
                    }
                }

                // Size is sample count times two bytes, divided by 1000, then truncated (not
                // rounded) to two decimals; for example, 123,457 samples give 246,914 bytes, which
                // becomes 246.914, then 24691, then 246.91.
                _audioSize = _wavFile.Samples.Count * sizeof(short) / 1000d;
                _audioSize = (int)(_audioSize * 100);
                _audioSize = _audioSize / 100d;//取小数点后两位
                // Duration holds the raw sample count, not a time in seconds.
                _duration = _wavFile.Samples.Count;
            }

            // Raised even when the file is null, so every binding switches to its label text.
            RaisePropertyChanged("SampleRate");
            RaisePropertyChanged("BitDepth");
            RaisePropertyChanged("Channels");
            RaisePropertyChanged("AudioSize");
            RaisePropertyChanged("Duration");
        }
        /// <summary>
        /// 文件超出5000行提醒
        /// 西行之后进化为波形超出5000行，故保留此功能目前只作废
        /// </summary>
        /// <param name="notificationMessageAction"></param>
        private void IdbFileAction(NotificationMessageAction<string> notificationMessageAction)
        {
            string key = string.Empty;
            string notification = notificationMessageAction.Notification;
            if (key != string.Empty)
            {
                notificationMessageAction.Execute(key);
            }
        }
        /// <summary>
        /// 采样率
        /// </summary>
        public string SampleRate
        {
            get
            {
                // Label mode returns the translated name, or "Sample Rate" if the lookup gives
                // null or empty, prefixed with a colon.
                if (_wavFile == null)
                {
                    string key = "Sample Rate";
                    string value = Q_Midi.Service.UiService.GetValueByKey("SampleRate");
                    if (!string.IsNullOrEmpty(value))
                    {
                        key = value;
                    }
                    return ":" + key;
                }
                else
                {
                    // Formatted with the default double ToString, which follows the current
                    // culture.
                    return _sampleRate.ToString();
                }
            }
            set
            {
                if (_sampleRate.ToString() == value)
                {
                    return;
                }
                _sampleRate = Convert.ToDouble(value);
                RaisePropertyChanged("SampleRate");
            }
        }
        /// <summary>
        /// 位深度
        /// </summary>
        public string BitDepth
        {
            get
            {
                // Label mode works as for SampleRate, with "Bit Depth" as the fallback.
                if (_wavFile == null)
                {
                    string key = "Bit Depth";
                    string value = Q_Midi.Service.UiService.GetValueByKey("BitDepth");
                    if (!string.IsNullOrEmpty(value))
                    {
                        key = value;
                    }
                    return ":" + key;
                }
                else
                {
                    return _bitDepth.ToString();
                }
            }
            set
            {
                // Same pattern as SampleRate, but parsed with Convert.ToInt32.
                if (_bitDepth.ToString() == value)
                {
                    return;
                }
                _bitDepth = Convert.ToInt32(value);
                RaisePropertyChanged("BitDepth");
            }
        }
        /// <summary>
        /// 声道
        /// </summary>
        public string Channels
        {
            get
            {
                // Unlike SampleRate and BitDepth, the label here has no colon prefix.
                if (_wavFile == null)
                {
                    string enumValue = "Channels";
                    string value = Q_Midi.Service.UiService.GetValueByKey("Channels");
                    if (!string.IsNullOrEmpty(value))
                    {
                        enumValue = value;
                    }
                    return enumValue;
                }
                else
                {
                    // Any channel count other than 1, including 0 or more than 2, is shown as
                    // Stereo.
                    if (_channels == 1)
                    {
                        string value = Q_Midi.Service.UiService.GetValueByKey("Mono");
                        // The English word is used only when the lookup returns an empty string.
                        if (value == string.Empty)
                        {
                            value = "Mono";
                        }
                        return value;
                    }
                    else
                    {
                        string value = Q_Midi.Service.UiService.GetValueByKey("Stereo");
                        if (value == string.Empty)
                        {
                            value = "Stereo";
                        }
                        return value;
                    }
                }
            }
            set
            {
                // Only the exact text "Mono" maps to 1; any other text, including a translated
                // mono label, maps to 2, and the notification is raised even when nothing changed.
                if (value == "Mono")
                {
                    _channels = 1;
                }
                else
                {
                    _channels = 2;
                }

                RaisePropertyChanged("Channels");
            }
        }
        /// <summary>
        /// 大小
        /// </summary>
        public string AudioSize
        {
            get
            {
                if (_wavFile == null)
                {
                    // The fallback here is "AudioSize", written without a space and prefixed with
                    // a colon like the other labels.
                    string key = Q_Midi.Service.UiService.GetValueByKey("AudioSize");
                    if (string.IsNullOrEmpty(key))
                    {
                        key = "AudioSize";
                    }
                    return ":" + key;
                }
                else
                {
                    // Shows the truncated value from RefreshStatusBarContent, for example
                    // "246.91".
                    return _audioSize.ToString();
                }
            }
            set
            {
                if (_audioSize.ToString() == value)
                {
                    return;
                }
                _audioSize = Convert.ToDouble(value);
                RaisePropertyChanged("AudioSize");
            }
        }
        /// <summary>
        /// 时长
        /// </summary>
        public string Duration
        {
            get
            {
                // Like Channels, the Duration label has no colon prefix.
                if (_wavFile == null)
                {
                    string key = "Duration";
                    string value = Q_Midi.Service.UiService.GetValueByKey("Duration");
                    if (!string.IsNullOrEmpty(value))
                    {
                        key = value;
                    }
                    return key;
                }
                else
                {
                    // This is the sample count copied from Samples.Count, not a formatted time.
                    return _duration.ToString();
                }
            }
            set
            {
                // Same pattern as the other setters: text equal to the current value is ignored,
                // and anything else is parsed with Convert.ToInt32.
                if (_duration.ToString() == value)
                {
                    return;
                }
                _duration = Convert.ToInt32(value);
                RaisePropertyChanged("Duration");
            }
        }
    }
}
