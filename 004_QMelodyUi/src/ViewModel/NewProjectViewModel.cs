/*
 * Backs a new-project dialog by holding the project name, target folder, IC series and IDB source
 * settings the view binds to, and raising change notifications so the derived properties
 * IsIdbVisibility and IdbFileName refresh too. Each command is built lazily on first read of its
 * property and then reused. The browse commands fill LocationPath and IdbPath from DialogService
 * pickers, and the name text-input command drops unwanted keystrokes. The OK command checks the
 * name, asks before reusing an existing folder, then sets DialogResult on the passed window;
 * callers read the properties afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Infomation.DialogInfo;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;

namespace QMelody.Ui.ViewModel
{
    public class NewProjectViewModel : ViewModelBase
    {
        /// <summary>
        /// One DialogService per view model; each call passes this view model as the first
        /// argument.
        /// </summary>
        private DialogService DialogService { get; } = new DialogService();

        private bool _isCreateIdbList;

        public NewProjectViewModel()
        {
            // Offers every IcSeries value except Ny5A, so Ny5A can only arrive by setting IcSeries
            // directly.
            var iclist = System.Enum.GetValues(typeof(IcSeries)).Cast<IcSeries>().ToList();
            iclist.Remove(IcSeries.Ny5A);
            IcSeriesList = iclist;
        }
        private string _projectName = string.Empty;
        public string ProjectName
        {
            get
            {
                return _projectName;
            }
            set
            {
                _projectName = value;
                RaisePropertyChanged("ProjectName");
            }
        }

        private string _locationPath = string.Empty;
        public string LocationPath
        {
            get
            {
                return _locationPath;
            }
            set
            {
                _locationPath = value;
                RaisePropertyChanged("LocationPath");
            }
        }

        public List<IcSeries> IcSeriesList { get; set; }

        /// <summary>
        /// The default Ny5B5C is in IcSeriesList and makes IsIdbVisibility true from the start.
        /// </summary>
        private IcSeries _icSeries = IcSeries.Ny5B5C;

        public IcSeries IcSeries
        {
            get { return _icSeries; }
            set
            {
                _icSeries = value;
                RaisePropertyChanged("IcSeries");
                // IsIdbVisibility is computed from IcSeries, so the view only re-reads it when
                // notified here.
                RaisePropertyChanged("IsIdbVisibility");
            }
        }

        private IdbSourceType _idbSource = IdbSourceType.Link;

        public IdbSourceType IdbSource
        {
            get { return _idbSource; }
            set
            {
                _idbSource = value;
                RaisePropertyChanged("IdbSource");
            }
        }

        private string _idbPath = string.Empty;

        public string IdbPath
        {
            get
            {
                return _idbPath;
            }
            set
            {
                _idbPath = value;
                RaisePropertyChanged("IdbPath");
                // IdbFileName is derived from IdbPath and needs this extra notification to update
                // in the view.
                RaisePropertyChanged("IdbFileName");
            }
        }

        public bool IsCreateIdbList
        {
            get
            {
                return _isCreateIdbList;
            }
            set
            {
                _isCreateIdbList = value;
                RaisePropertyChanged("IsCreateIdbList");
            }
        }

        /// <summary>
        /// True only for Ny5A or Ny5B5C; any other series gives false.
        /// </summary>
        public bool IsIdbVisibility => (IcSeries == IcSeries.Ny5A || IcSeries == IcSeries.Ny5B5C);

        /// <summary>
        /// For an IdbPath of "D:\\data\\song.idb" this yields "song.idb"; an empty path yields an
        /// empty name.
        /// </summary>
        public string IdbFileName => Path.GetFileName(IdbPath);

        private RelayCommand<System.Windows.Input.TextCompositionEventArgs>
            _previewNameTextInputCommand;

        public System.Windows.Input.ICommand PreviewNameTextInputCommand
        {
        get
            {
                if (_previewNameTextInputCommand == null)
                {
                    _previewNameTextInputCommand = new RelayCommand<System.Windows.Input.TextCompositionEventArgs>(ProjectNameTextInput);
                }
                return _previewNameTextInputCommand;
            }
        }

        private void ProjectNameTextInput(System.Windows.Input.TextCompositionEventArgs e)
        {
            // The pattern matches any character other than a letter, digit, underscore or hyphen,
            // so typing "a" or "-" passes while "!" or a space matches.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^\\w-]+");
            if (regex.IsMatch(e.Text))
            {
                // Marking the event handled stops the typed text from reaching the project name
                // box.
                e.Handled = true;
            }
        }

        private RelayCommand _idbSourceBtnCommand;

        public ICommand IdbSourceBtnCommand
        {
            get
            {
                if (_idbSourceBtnCommand == null)
                {
                    _idbSourceBtnCommand = new RelayCommand(IdbSourceBtnClick);
                }

                return _idbSourceBtnCommand;
            }
        }

        private void IdbSourceBtnClick()
        {
            var info = new OpenFileInfo
            {
                Filter = "IDB File (*.idb)|*.idb|Project File (*.spj)|*.spj"
            };

            // A cancelled dialog returns early and keeps the previous IdbPath.
            if (!DialogService.OpenFileDialog(this, info, out var filePath))
            {
                return;
            }

            // Only the first selected file is kept, whether it is an .idb or .spj file.
            IdbPath = filePath[0];
        }

        private RelayCommand _locationBtnCommand;
        public ICommand LocationBtnCommand
        {
            get
            {
                if (_locationBtnCommand == null)
                {
                    _locationBtnCommand = new RelayCommand(LocationBtnClick);
                }

                return _locationBtnCommand;
            }
        }

        private void LocationBtnClick()
        {
            // The current folder is handed to the folder dialog; if the user cancels, LocationPath
            // stays as it was.
            var location = LocationPath;
            if (!DialogService.FolderBrowserDialog(this, location, out var path))
            {
                return;
            }

            LocationPath = path;
        }

        private RelayCommand<Window> _okBtnCommand;

        public ICommand OkButtonCommand
        {
            get
            {
                if (_okBtnCommand == null)
                {
                    _okBtnCommand = new RelayCommand<Window>(OkClick);
                }

                return _okBtnCommand;
            }
        }

        private void OkClick(Window e)
        {
            var window = e;
            // With no window passed as the command parameter the click does nothing.
            if (window == null)
            {
                return;
            }

            // An empty name shows message M0003 and leaves the dialog open so the user can correct
            // it.
            if (string.IsNullOrEmpty(ProjectName))
            {
                var msg = ResourceHelp.GetResourceValue<string>(MessageType.M0003);
                var title = ResourceHelp.GetResourceValue<string>(UiResourceType.Title.GetString());
                DialogService.ShowMessageBox(
                    this,
                    msg,
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    true);
                return;
            }

            // With LocationPath "D:\\work" and ProjectName "song1" this gives "D:\\work\\song1";
            // an empty LocationPath leaves just "song1", a relative path.
            var projectPath = Path.Combine(LocationPath, ProjectName);
            if (Directory.Exists(projectPath))
            {
                var msg = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0015), projectPath);
                var title = ResourceHelp.GetResourceValue<string>(UiResourceType.Title.GetString());
                // Only a No answer stops here; Yes falls through and accepts the existing folder.
                if (DialogService.ShowMessageBox(this,
                        msg,
                        title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        true) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // A true DialogResult closes a window shown with ShowDialog and returns true to its
            // caller.
            window.DialogResult = true;
        }
    }
}
