/*
 * Keeps the error list window's rows in step with project and communication events. Each
 * project-service handler and the communicating service's ReportError handler replace the shared
 * _buildMessages list. ExecuteDisplayMessage then copies the allowed messages into the bound
 * Messages collection according to the two display flags, errors ahead of warnings, and recomputes
 * every row's detail height. SizeChanged stores the new height and recomputes those heights. A
 * left double-click on a row can send the related instrument to the communicating service, and a
 * left click toggles row details.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Service;



namespace Q_Midi.ViewModel
{
    #region ErrorListWindowViewModel class

    /// <summary>
    /// 表示错误列表窗体的ViewModel类。
    /// </summary>
    public class ErrorListWindowViewModel : ViewModelBase
    {
        #region private fields

        // 工程服务对象
        private QMidiProjectService _projectService = null;

        // 沟通服务对象
        private CommunicatingService _communicatingService = null;

        // 是否显示警告
        private bool _isDisplayWarnning = true;

        // 是否显示错误
        private bool _isDisplayError = true;

        // 构建消息集合
        private ObservableCollection<Message> _buildMessages = null;

        // 消息集合
        private ObservableCollection<Message> _messages = null;

        // 内容的高度
        private double _height = 113;

        /// <summary>
        /// Commands bound to the window; each is created on first access by its getter and then
        /// reused.
        /// </summary>
        private RelayCommand _displayMessage;
        private RelayCommand<MouseButtonEventArgs> _mouseDoubleClick;
        private RelayCommand<SizeChangedEventArgs> _sizeChanged;
        private RelayCommand<MouseEventArgs> _mouseLeftButtonDown;
        #endregion

        #region ErrorListWindowViewModel default constructor

        /// <summary>
        /// 构造“ErrorListWindowViewModel”类的新实例。
        /// </summary>
        public ErrorListWindowViewModel(QMidiProjectService projectService, CommunicatingService communicatingService)
        {
            // 工程服务对象及其事件 
            _projectService = projectService;
            // Both services must be non-null, since each is dereferenced here; these handlers then
            // run whenever a project is loaded, built or closed, or its Idb file is saved.
            _projectService.ProjectLoaded += ProjectService_ProjectLoaded;
            _projectService.ProjectBuilded += ProjectService_ProjectBuilded;
            _projectService.ProjectClosed += ProjectService_ProjectClosed;
            _projectService.IdbFileSaved += ProjectService_IdbFileSaved;

            // 沟通服务对象及其事件
            _communicatingService = communicatingService;
            _communicatingService.ReportError += CommunicatingService_ReportError;

            // _buildMessages holds everything received from the last event that replaced it, while
            // _messages holds only the filtered subset the window shows.
            _buildMessages = new ObservableCollection<Message>();
            _messages = new ObservableCollection<Message>();
        }

        #endregion

        #region event handler

        /// <summary>
        /// 工程服务对象的工程加载事件响应方法。
        /// </summary>
        /// <param name="sender">事件源。</param>
        /// <param name="e">事件参数。</param>
        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            // A load exception takes priority: the list becomes a single error carrying the
            // exception text, and the lost-file list is not examined.
            if (e.Exception != null)
            {
                _buildMessages.Clear();
                Message message = new Message();
                message.Type = MessageType.Error;
                message.Description = e.Exception.Message;
                _buildMessages.Add(message);
                ExecuteDisplayMessage();
            }
            else if (e.LostFileNames.Count > 0)
            {
                _buildMessages.Clear();
                // When loading raised no exception but files were missing, each missing name
                // becomes its own message number 1005, built by MessageService with the file name
                // as its only parameter; LostFileNames must be non-null in this case.
                foreach (string name in e.LostFileNames)
                {
                    string[] parameters = new string[] { name };
                    Message message = MessageService.GetMessage(1005, MessageType.Error, parameters);
                    _buildMessages.Add(message);
                }
                ExecuteDisplayMessage();
            }
            else
            {
                // A clean load clears any earlier messages so the window shows an empty list.
                _buildMessages.Clear();
                ExecuteDisplayMessage();
            }
        }

        /// <summary>
        /// 工程服务对象的构建事件响应方法。
        /// </summary>
        /// <param name="sender">事件源。</param>
        /// <param name="e">事件参数。</param>
        private void ProjectService_ProjectBuilded(object sender, ProjectEventArgs e)
        {
            // A build event without a ConvertResult leaves the current list untouched; otherwise
            // the list is replaced with the conversion messages in their original order.
            if (e.ConvertResult != null)
            {
                _buildMessages.Clear();
                foreach (Message message in e.ConvertResult.Messages)
                {
                    _buildMessages.Add(message);
                }
                ExecuteDisplayMessage();
            }
        }

        /// <summary>
        /// Idb文件保存事件响应方法
        /// </summary>
        /// <param name="sender">事件源。</param>
        /// <param name="e">事件参数。</param>
        private void ProjectService_IdbFileSaved(object sender, IdbFileEventArgs e)
        {
            // Looks for at least one error; the first one found ends the scan.
            bool isError = false;
            foreach (Message message in e.Messages)
            {
                if (message.Type == MessageType.Error)
                {
                    isError = true;
                    break;
                }
            }

            // Only a save that produced an error replaces the list, so a save with just warnings
            // keeps whatever was shown before.
            if (isError)
            {
                _buildMessages.Clear();
                foreach (Message message in e.Messages)
                {
                    _buildMessages.Add(message);
                }
                ExecuteDisplayMessage();
            }
        }

        /// <summary>
        /// 工程服务对象的工程关闭事件响应方法。
        /// </summary>
        /// <param name="sender">事件源。</param>
        /// <param name="e">事件参数。</param>
        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            // Closing a project empties both the stored and the displayed messages.
            _buildMessages.Clear();
            ExecuteDisplayMessage();
        }

        /// <summary>
        /// 沟通服务对象的报错事件响应方法。
        /// </summary>
        /// <param name="sender">事件源。</param>
        /// <param name="e">事件参数。</param>
        private void CommunicatingService_ReportError(object sender, ReportErrorEventArgs e)
        {
            // Every reported batch replaces the list outright, whatever its contents.
            _buildMessages.Clear();
            foreach (Message message in e.Messages)
            {
                _buildMessages.Add(message);
            }
            ExecuteDisplayMessage();
        }

        #endregion



        #region public properties

        /// <summary>
        /// 获取或设置是否显示错误。
        /// </summary>
        public bool IsDisplayError
        {
            get
            {
                return _isDisplayError;
            }

            set
            {
                // Changing a flag only raises PropertyChanged; the visible list is refiltered the
                // next time ExecuteDisplayMessage runs, through DisplayMessageCommand or a service
                // event.
                if (_isDisplayError == value)
                {
                    return;
                }
                _isDisplayError = value;
                RaisePropertyChanged("IsDisplayError");
            }
        }

        /// <summary>
        /// 获取或设置是否显示警告。
        /// </summary>
        public bool IsDisplayWarnning
        {
            get
            {
                return _isDisplayWarnning;
            }

            set
            {
                if (_isDisplayWarnning == value)
                {
                    return;
                }
                _isDisplayWarnning = value;
                RaisePropertyChanged("IsDisplayWarnning");
            }
        }

        /// <summary>
        /// 获取消息集合。
        /// </summary>
        public ObservableCollection<Message> Messages
        {
            get
            {
                return _messages;
            }
            set
            {
                if (_messages == value)
                {
                    return;
                }
                _messages = value;
                RaisePropertyChanged("Messages");
            }
        }

        #endregion

        #region command wrapper

        /// <summary>
        /// 获取DisplayMessage命令
        /// </summary>
        public RelayCommand DisplayMessageCommand
        {
            get
            {
                // Runs the same filtering method the event handlers call, so executing it
                // refreshes the list against the current flags.
                return _displayMessage ?? (_displayMessage = new RelayCommand(ExecuteDisplayMessage, false));
            }
        }

        /// <summary>
        /// 获取MouseDoubleClick命令。
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MouseDoubleClickCommand
        {
            get
            {
                return _mouseDoubleClick
                    ?? (_mouseDoubleClick = new RelayCommand<MouseButtonEventArgs>(ExecuteMouseDoubleClick, false));
            }
        }

        /// <summary>
        /// 获取SizeChanged命令。
        /// </summary>
        public RelayCommand<SizeChangedEventArgs> SizeChangedCommand
        {
            get
            {
                return _sizeChanged
                    ?? (_sizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteSizeChanged, false));
            }
        }

        /// <summary>
        /// 获取MouseLeftButtonDown命令。
        /// </summary>
        public RelayCommand<MouseEventArgs> MouseLeftButtonDownCommand
        {
            get
            {
                return _mouseLeftButtonDown
                    ?? (_mouseLeftButtonDown = new RelayCommand<MouseEventArgs>(ExecuteMouseLeftButtonDown, false));
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// 跳转到错误的方法。
        /// </summary>
        /// <param name="message">要跳转到的错误。</param>
        private void JumpToError(Message message)
        {
            if (message != null)
            {
                // Only message number 3001 leads anywhere; every other number, including -1, does
                // nothing.
                int num = message.Number;
                if (num != -1)
                {
                    if (num == 3001)
                    {
                        if (message.Parameters != null)
                        {
                            // The third parameter is read as the instrument number;
                            // Convert.ToInt32 throws if it is not numeric, and the array needs at
                            // least three entries. The instrument found by the project service is
                            // passed on to ReportErrorInstrument.
                            int n = Convert.ToInt32(message.Parameters[2]);
                            Instrument instr = _projectService.GetInstrumentByNumber(n);
                            _communicatingService.ReportErrorInstrument(instr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 执行DisplayMessage命令的方法。
        /// </summary>
        private void ExecuteDisplayMessage()
        {
            // The displayed collection is rebuilt from scratch from _buildMessages each time.
            _messages.Clear();

            // With both flags on, errors are gathered first and warnings second, each keeping its
            // original order; for example E1, W1, E2 is shown as E1, E2, W1. Messages of any other
            // type are left out in every branch, and with both flags off the list stays empty.
            if (_isDisplayError && _isDisplayWarnning)
            {
                List<Message> errors = new List<Message>();
                List<Message> warnnings = new List<Message>();

                foreach (Message message in _buildMessages)
                {
                    if (message.Type == MessageType.Error)
                    {
                        errors.Add(message);
                    }
                    else if (message.Type == MessageType.Warnning)
                    {
                        warnnings.Add(message);
                    }
                }

                foreach (Message message in errors)
                {
                    _messages.Add(message);
                }

                foreach (Message message in warnnings)
                {
                    _messages.Add(message);
                }
            }
            else if (_isDisplayError && !_isDisplayWarnning)
            {
                foreach (Message message in _buildMessages)
                {
                    if (message.Type == MessageType.Error)
                    {
                        _messages.Add(message);
                    }
                }
            }
            else if (!_isDisplayError && _isDisplayWarnning)
            {
                foreach (Message message in _buildMessages)
                {
                    if (message.Type == MessageType.Warnning)
                    {
                        _messages.Add(message);
                    }
                }
            }

            // Heights are recomputed after filtering because each row's height depends on its
            // position in the new list.
            ResetMessageContentHeight();
            RaisePropertyChanged("Messages");
        }

        /// <summary>
        /// 执行MouseDoubleClick命令的方法。
        /// </summary>
        /// <param name="e">命令参数。</param>
        private void ExecuteMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Only a left double-click whose source is the DataGrid itself is acted on, and it is
            // marked handled so it does not bubble further.
            if (e.ChangedButton == MouseButton.Left)
            {
                DataGrid dg = e.Source as DataGrid;
                if (dg == null)
                {
                    return;
                }
                else
                {
                    e.Handled = true;
                }

                Point p = e.GetPosition(dg);
                // Clicks whose horizontal position relative to the grid lies within 50 to 65,
                // inclusive, are ignored.
                if (50 <= p.X && p.X <= 65)
                {
                    return;
                }

                // SelectedItem is null or not a Message when nothing usable is selected, and
                // JumpToError then does nothing.
                Message message = dg.SelectedItem as Message;
                JumpToError(message);
            }
        }

        /// <summary>
        /// 重新设置消息内容的高度。
        /// </summary>
        private void ResetMessageContentHeight()
        {
            // Each row's detail area gets the height left below that row: the stored height minus
            // the 28 title band minus 23 per row up to and including it, never below 20. With the
            // starting height 113, rows 0, 1 and 2 compute 62, 39 and 16, so row 2 and every later
            // row are held at 20.
            double titleDif = 28;
            double difPerRow = 23;
            double min = 20;
            for (int i = 0; i < _messages.Count; i++)
            {
                Message message = _messages[i];
                if (_height - titleDif - difPerRow * (i + 1) > min)
                {
                    message.ContentHeight = _height - titleDif - difPerRow * (i + 1);
                }
                else
                {
                    message.ContentHeight = min;
                }
            }
        }

        /// <summary>
        /// 执行SizeChanged的命令方法。
        /// </summary>
        /// <param name="e">命令参数。</param>
        private void ExecuteSizeChanged(SizeChangedEventArgs e)
        {
            // The new height is stored so later refreshes from ExecuteDisplayMessage also use it.
            _height = e.NewSize.Height;
            ResetMessageContentHeight();
        }

        /// <summary>
        /// 执行MouseLeftButtonDown的命令方法。
        /// </summary>
        /// <param name="e">命令参数。</param>
        private void ExecuteMouseLeftButtonDown(System.Windows.Input.MouseEventArgs e)
        {
            DataGrid dg = e.Source as DataGrid;
            if (dg != null)
            {
                // Toggles detail visibility between Collapsed and VisibleWhenSelected; any other
                // mode, such as Visible, switches to Collapsed.
                if (dg.RowDetailsVisibilityMode == DataGridRowDetailsVisibilityMode.Collapsed)
                {
                    dg.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
                }
                else
                {
                    dg.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
                }
            }
        }
        #endregion
    }
    #endregion
}
