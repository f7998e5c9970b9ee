/*
 * Backs the new-project dialog by holding the user's choices as bindable properties. It keeps the
 * default IDB list consistent with the chosen IC series, NY5Plus project type and subpatch count.
 * Changing any of those three rebuilds DefaultIdbItems and resets DefaultIdb, so an earlier
 * default IDB choice does not survive. The OK command validates the name, directory, linked IDB
 * and project file path, shows a numbered MessageService message on the first failure, and closes
 * with DialogResult true only when all checks pass. GenerateNewProjectSettings then copies the
 * current values out.
 */
using Q_Midi.SharedComponent.EventArg;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.SharedComponent.Service;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.IO;
using System.Windows.Forms;

namespace Q_Midi.SharedComponent.ViewModel
{
    /// <summary>
    /// Provides bindable properties and commands for NewProjectWindow.
    /// </summary>
    public class NewProjectViewModel:ViewModelBase
    {
        #region fields
        // Properties.
        private string _name = string.Empty;
        private string _directory = string.Empty;
        /// <summary>
        /// Holds the display texts (enum descriptions) for the IC series list and is filled once by
        /// the constructor.
        /// </summary>
        private ObservableCollection<string> _icSeriesItems = new ObservableCollection<string>();
        private IcSeries _icSeries = IcSeries.NY7;
        private ApplyIdbType _applyIdbType;
        /// <summary>
        /// Created once here and then cleared and refilled in place by RefreshDefaultIdbItems, so a
        /// bound list keeps the same collection instance.
        /// </summary>
        private ObservableCollection<string> _defaultIdbItems = new ObservableCollection<string>();
        private DefaultIdbType _defaultIdb;
        private bool _createDefaultIdbList = true;
        private string _linkIdbPath = string.Empty;
        private NY5PlusProjectType _ny5PlusProjectType;
        /// <summary>
        /// Only the value 2 selects the two-subpatch compact IDB; any other value selects the
        /// four-subpatch one.
        /// </summary>
        private int _subpatchCount = 4;
        /// <summary>
        /// Used only by ExecuteOk to pick the message language; it stays en-US unless a caller sets
        /// CurrentUICulture.
        /// </summary>
        private System.Globalization.CultureInfo _currentUICulture = new System.Globalization.CultureInfo("en-US");

        // Commands.
        private RelayCommand<System.Windows.Input.TextCompositionEventArgs> _namePreviewTextInput;
        private RelayCommand _directoryBrowser;
        private RelayCommand _linkIdbFileBrowser;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;
        #endregion


        #region Constructors
        /// <summary>
        /// Initializes a new instance of the NewProjectViewModel class.
        /// </summary>
        public NewProjectViewModel() 
        {
            // Assigned through the setter, so a change notification is raised for the initial
            // name. The default IDB list is then built for the default series NY7.
            Name = "MyProject";
            
            // Init IC series item sources.
            InitializeIcSeriesItems();
            //Init default IDB item sources.
            RefreshDefaultIdbItems(_icSeries);
        }
        #endregion


        #region Properties
        /// <summary>
        /// Gets or sets the project name.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // Each setter returns early on an equal value, so no notification or refresh runs
                // when a binding writes back the same value.
                if (_name == value)
                    return;

                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets or sets the project directory.
        /// </summary>
        public string Directory
        {
            get { return _directory; }
            set
            {
                if (_directory == value)
                    return;

                _directory = value;
                RaisePropertyChanged("Directory");
            }
        }

        /// <summary>
        /// Gets or sets the IC series item sources.
        /// </summary>
        public ObservableCollection<string> IcSeriesItems
        {
            get { return _icSeriesItems; }
            set
            {
                if (_icSeriesItems == value)
                    return;

                _icSeriesItems = value;
                RaisePropertyChanged("IcSeriesItems");
            }
        }

        /// <summary>
        /// Gets or sets the IC series.
        /// </summary>
        public IcSeries IcSeries
        {
            get { return _icSeries; }
            set
            {
                if (_icSeries == value)
                    return;

                _icSeries = value;
                RaisePropertyChanged("IcSeries");

                // Rebuilds the default IDB list for the new series and resets DefaultIdb to its
                // first entry; for example, switching to NY5 leaves only GM_Timbre listed and
                // selected.
                RefreshDefaultIdbItems(_icSeries);
            }
        }

        /// <summary>
        /// Gets or sets the apply IDB type.
        /// </summary>
        public ApplyIdbType ApplyIdbType
        {
            get { return _applyIdbType; }
            set
            {
                if (_applyIdbType == value)
                    return;

                _applyIdbType = value;
                RaisePropertyChanged("ApplyIdbType");
            }
        }

        /// <summary>
        /// Gets or sets the default IDB item sources.
        /// </summary>
        public ObservableCollection<string> DefaultIdbItems
        {
            get { return _defaultIdbItems; }
            set
            {
                if (_defaultIdbItems == value)
                    return;

                _defaultIdbItems = value;
                RaisePropertyChanged("DefaultIdbItems");
            }
        }

        /// <summary>
        /// Gets or sets the default IDB.
        /// </summary>
        public DefaultIdbType DefaultIdb
        {
            get { return _defaultIdb; }
            set
            {
                if (_defaultIdb == value)
                    return;

                _defaultIdb = value;
                RaisePropertyChanged("DefaultIdb");
            }
        }

        /// <summary>
        /// Gets or sets whether to create the default IDB list.
        /// </summary>
        public bool CreateDefaultIdbList
        {
            get { return _createDefaultIdbList; }
            set
            {
                if (_createDefaultIdbList == value)
                    return;
                _createDefaultIdbList = value;
                RaisePropertyChanged("CreateDefaultIdbList");
            }
        }

        /// <summary>
        /// Gets or sets the link IDB file path.
        /// </summary>
        public string LinkIdbPath
        {
            get { return _linkIdbPath; }
            set
            {
                if (_linkIdbPath == value)
                    return;

                _linkIdbPath = value;
                RaisePropertyChanged("LinkIdbPath");
            }
        }

        /// <summary>
        /// Gets or sets the project type of NY5Plus.
        /// </summary>
        public NY5PlusProjectType Ny5PlusProjectType
        {
            get { return _ny5PlusProjectType; }
            set
            {
                if (_ny5PlusProjectType == value)
                    return;
                _ny5PlusProjectType = value;
                RaisePropertyChanged("Ny5PlusProjectType");
                // Refreshes using the current series. The list only changes while the series is
                // NY5Plus, but DefaultIdb is reset to the series' first entry for any series.
                RefreshDefaultIdbItems(_icSeries);
            }
        }

        /// <summary>
        /// Gets or sets the subpatch count of NY5Plus Compact project.
        /// </summary>
        public int SubpatchCount
        {
            get { return _subpatchCount; }
            set
            {
                if (_subpatchCount == value)
                    return;
                _subpatchCount = value;
                RaisePropertyChanged("SubpatchCount");
                // As with the project type, this reselects the NY5Plus compact IDB: a count of 2
                // gives the 2SP entry, while 3 or 4 give the 4SP entry.
                RefreshDefaultIdbItems(_icSeries);
            }
        }

        /// <summary>
        /// Gets or sets the current UI culture.
        /// </summary>
        public System.Globalization.CultureInfo CurrentUICulture 
        {
            get { return _currentUICulture; }
            set
            {
                if (_currentUICulture == value)
                    return;
                _currentUICulture = value;
                RaisePropertyChanged("CurrentUICulture");
            }
        }
        #endregion


        #region Commands
        /// <summary>
        /// Invokes when preview text input occur in name text box.
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> NamePreviewTextInputCommand
        {
            get 
            { 
                // Commands are created lazily on first access and cached, so every binding
                // receives the same instance.
                return _namePreviewTextInput ?? (_namePreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteNamePreviewTextInput)); 
            }
        }

        /// <summary>
        /// Invokes when command occurred of directory browser.
        /// </summary>
        public RelayCommand DirectoryBrowserCommand
        {
            get
            {
                return _directoryBrowser ?? (_directoryBrowser = new RelayCommand(ExecuteProjectDirectoryBrowser));
            }
        }

        /// <summary>
        /// Invokes when command occurred of link IDB file browser.
        /// </summary>
        public RelayCommand LinkIdbBrowserCommand
        {
            get
            {
                return _linkIdbFileBrowser ?? (_linkIdbFileBrowser = new RelayCommand(ExecuteLinkIdbFileBrowser));
            }
        }

        /// <summary>
        /// Invokes when command occurred of Ok.
        /// </summary>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        /// <summary>
        /// Invokes when command occurred of Cancel.
        /// </summary>
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }
        #endregion


        #region Methods
        /// <summary>
        /// Method for the command NamePreviewTextInputCommand.
        /// </summary>
        private void ExecuteNamePreviewTextInput(System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marking the event handled stops WPF from inserting the typed text, so characters
            // invalid in file names are rejected as they are typed; ExecuteOk checks the whole
            // name again.
            e.Handled = AppUtility.ContainsInvalidFileNameChars(e.Text);   
        }

        /// <summary>
        /// Inits IC series item source.
        /// </summary>
        private void InitializeIcSeriesItems()
        {
            // GetDescription falls back to the member name when a member has no Description.
            string nx1ItemText = EnumUtility.GetDescription(IcSeries.NX1);
            string ny2abItemText = EnumUtility.GetDescription(IcSeries.NY2AB);
            string ny2cItemText = EnumUtility.GetDescription(IcSeries.NY2C);
            string ny5ItemText = EnumUtility.GetDescription(IcSeries.NY5);
            string ny5PlusItemText = EnumUtility.GetDescription(IcSeries.NY5Plus);
            string ny6ItemText = EnumUtility.GetDescription(IcSeries.NY6);
            string ny7ItemText = EnumUtility.GetDescription(IcSeries.NY7);
            
            // The display order puts NX1 last even though its text is fetched first. The field is
            // set directly, so the change is announced by hand on the next line.
            _icSeriesItems = new ObservableCollection<string>()
            {
                ny2abItemText,
                ny2cItemText,
                ny5ItemText,
                ny5PlusItemText,
                ny6ItemText,
                ny7ItemText,
                nx1ItemText
            };
            RaisePropertyChanged("IcSeriesItems");
        }

        /// <summary>
        /// Refreshes default IDB item sources.
        /// </summary>
        private void RefreshDefaultIdbItems(IcSeries icSeries)
        {
            // Cleared in place rather than replaced, so bindings to DefaultIdbItems stay attached.
            _defaultIdbItems.Clear();

            // NY2AB and NY2C have no case here, so for them the list stays empty and DefaultIdb
            // keeps its previous value.
            switch (icSeries)
            {
                case IcSeries.NX1:
                case IcSeries.NY6:
                case IcSeries.NY7:
                    {
                        string gmUltimateText = EnumUtility.GetDescription(DefaultIdbType.GM_Ultimate);
                        string gmVintageText = EnumUtility.GetDescription(DefaultIdbType.GM_Vintage);
                        string gmLeText = EnumUtility.GetDescription(DefaultIdbType.GM_LE);
                        _defaultIdbItems.Add(gmUltimateText);
                        _defaultIdbItems.Add(gmVintageText);
                        _defaultIdbItems.Add(gmLeText);

                        // The backing field is set directly and the notification is raised at the
                        // end, so the selection becomes the first listed item.
                        _defaultIdb = DefaultIdbType.GM_Ultimate;
                    }
                    break;
                case IcSeries.NY5:
                    {
                        string gmTimbreText = EnumUtility.GetDescription(DefaultIdbType.GM_Timbre);
                        _defaultIdbItems.Add(gmTimbreText);

                        _defaultIdb = DefaultIdbType.GM_Timbre;
                    }
                    break;
                case IcSeries.NY5Plus:
                    // Only a Compact project gets a single compact IDB; every other NY5Plus
                    // project type gets the three NY5plus GM sets.
                    if (_ny5PlusProjectType == NY5PlusProjectType.Compact) //Compact project
                    {
                        if (_subpatchCount == 2)
                        {
                            string compactText = EnumUtility.GetDescription(DefaultIdbType.NY5plus_Compact_2SP);
                            _defaultIdbItems.Add(compactText);

                            _defaultIdb = DefaultIdbType.NY5plus_Compact_2SP;
                        }
                        else
                        {
                            string compactText = EnumUtility.GetDescription(DefaultIdbType.NY5plus_Compact_4SP);
                            _defaultIdbItems.Add(compactText);

                            _defaultIdb = DefaultIdbType.NY5plus_Compact_4SP;
                        }
                    }
                    else //Normal project
                    {
                        string ny5PlusGmUltimateText = EnumUtility.GetDescription(DefaultIdbType.NY5plus_GM_Ultimate);
                        string ny5PlusGmVintageText = EnumUtility.GetDescription(DefaultIdbType.NY5plus_GM_Vintage);
                        string ny5PlusGmLeText = EnumUtility.GetDescription(DefaultIdbType.NY5plus_GM_LE);
                        _defaultIdbItems.Add(ny5PlusGmUltimateText);
                        _defaultIdbItems.Add(ny5PlusGmVintageText);
                        _defaultIdbItems.Add(ny5PlusGmLeText);

                        _defaultIdb = DefaultIdbType.NY5plus_GM_Ultimate;
                    }
                    break;
            }

            // Both notifications are needed because the fields were changed directly, bypassing
            // the property setters.
            RaisePropertyChanged("DefaultIdbItems");
            RaisePropertyChanged("DefaultIdb");
        }

        /// <summary>
        /// Method for the command DirectoryBrowserCommand.
        /// </summary>
        private void ExecuteProjectDirectoryBrowser()
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            // The previous directory is preselected only if it still exists.
            if (System.IO.Directory.Exists(_directory))
                dialog.SelectedPath = _directory;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Ensures a trailing backslash: C:\Projects becomes C:\Projects\, while a drive
                // root such as C:\ is kept as is. The field is set directly, so the notification
                // is raised by hand.
                if (!dialog.SelectedPath.EndsWith("\\"))
                    _directory = dialog.SelectedPath + "\\";
                else
                    _directory = dialog.SelectedPath;
                RaisePropertyChanged("Directory");
            }
        }

        /// <summary>
        /// Method for the command LinkIdbBrowserCommand.
        /// </summary>
        private void ExecuteLinkIdbFileBrowser()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            string filter = "Instrument DataBase File (*.idb2;*.idb3)|*.idb2;*.idb3";

            // NY5 projects link .idb files; every other series is offered .idb2 and .idb3.
            if (_icSeries == IcSeries.NY5)
            {
                filter = "Instrument DataBase File (*.idb)|*.idb";
            }


            dialog.Filter = filter;
            if (dialog.ShowDialog() == true)
            {
                // Only a confirmed selection replaces the path; cancelling the dialog keeps the
                // old one.
                _linkIdbPath = dialog.FileName;
                RaisePropertyChanged("LinkIdbPath");
            }
        }

        /// <summary>
        /// Method for the command OkCommand.
        /// </summary>
        private void ExecuteOk(Window window)
        {

            // The message table for the UI culture is loaded first because every error text below
            // comes from MessageService.
            MessageService.ChangeLanguage(_currentUICulture);
            // The product name is used as the title of each message box; it is empty when no entry
            // assembly is available.
            string prodName = AppUtility.GetProductName();

            //Checks the project name
            if (_name == string.Empty || _name == "")
            {
                // Each failed check shows its numbered message and returns, leaving the dialog
                // open for correction; checks run in order, so only the first failure is reported.
                System.Windows.MessageBox.Show(MessageService.GetMessage(43), prodName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            //Checks the directory
            if (_directory == string.Empty || _directory == "")
            {
                System.Windows.MessageBox.Show(MessageService.GetMessage(61), prodName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            //Check for invalid characters
            if (AppUtility.ContainsInvalidFileNameChars(_name))
            {
                System.Windows.MessageBox.Show(MessageService.GetMessage(42), prodName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            //Checks the apply
            if (_applyIdbType == ApplyIdbType.LinkIdb)
            {
                // When LinkIdb is chosen, an empty path or a file that does not exist blocks
                // creation; other apply types ignore LinkIdbPath here.
                bool ret = true;
                if (_linkIdbPath != null && _linkIdbPath != string.Empty)
                    ret = System.IO.File.Exists(_linkIdbPath);
                else
                    ret = false;
                if (!ret)
                {
                    System.Windows.MessageBox.Show(MessageService.GetMessage(12), prodName, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            string mpr3FilePath;
            // The directory is checked on its own before being combined, and an invalid directory
            // is reported with the same message as an invalid name.
            if (AppUtility.ContainsInvalidPathChars(_directory))
            {
                System.Windows.MessageBox.Show(MessageService.GetMessage(42), prodName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The project gets its own folder named after it: Directory C:\Projects\ and Name Song
            // give C:\Projects\Song\Song.mpr3.
            mpr3FilePath = System.IO.Path.Combine(_directory, _name);
            mpr3FilePath = System.IO.Path.Combine(mpr3FilePath, _name + ".mpr3");
            if (AppUtility.ContainsInvalidPathChars(mpr3FilePath))
            {
                System.Windows.MessageBox.Show(MessageService.GetMessage(42), prodName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // IsValidFilePathLength rejects a full path of 260 characters or more and any
            // directory name of 248 characters or more.
            if (!AppUtility.IsValidFilePathLength(mpr3FilePath))
            {
                System.Windows.MessageBox.Show(MessageService.GetMessage(75), prodName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            //Checks file duplicate
            if (System.IO.File.Exists(mpr3FilePath) && System.Windows.MessageBox.Show(MessageService.GetMessage(64), prodName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;


            // Reached when every check passes, including answering Yes to the overwrite question.
            // Setting DialogResult requires a window opened with ShowDialog, which then returns
            // true to the opener.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// Method for the command CancelCommand.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            // Cancel skips all validation and makes ShowDialog return false.
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        /// <summary>
        /// Generates new project settings.
        /// </summary>
        public NewProjectSettings GenerateNewProjectSettings()
        {
            // Reads through the public properties, so it reflects the latest values, including any
            // DefaultIdb reset caused by a series change. Nothing is validated here, so it is
            // meant for use after OK has succeeded.
            return new NewProjectSettings()
            {
                Name = Name,
                Directory = Directory,
                IcSeries = IcSeries,
                ApplyIdbType = ApplyIdbType,
                DefaultIdb = DefaultIdb,
                CreateDefaultIdbList = CreateDefaultIdbList,
                LinkIdbPath = LinkIdbPath,
                NY5PlusProjectType = Ny5PlusProjectType,
                SubpatchCount = SubpatchCount
            };
        }
        #endregion
    }
}
