/*
 * Drives the new-project dialog. It holds the project name, the target directory, the IC series,
 * the NY5Plus options, and either a default idb entry or a linked idb file. Changing the series,
 * the NY5Plus project type or the NY5Plus tone subpatch maximum rebuilds the default idb list
 * through RefreshDefaultIdbItems, which can also reassign DefaultIdb. The constructor offers four
 * series, and Initialize can later narrow the list to NY8L alone. ExecuteOk checks the inputs in a
 * fixed order and closes the window with a true result only after every check passes, or after the
 * user agrees to reuse an existing project file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Q_Midi.Service;
using Q_Midi.Utility;
using System.Windows;
using System.Windows.Forms;
using Q_Midi.SharedComponent.Utility;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Q_Midi.ViewModel
{
    public class NewProjectViewModel : ViewModelBase
    {
        #region Fields

        private string _projectName = string.Empty;
        private string _projectDirectory = string.Empty;
        private string _linkIdbPath = string.Empty;
        private List<string> _icSeriesItems;
        /// <summary>
        /// Starts at NY7, the same series the constructor selects before building the default idb
        /// list.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;
        /// <summary>
        /// RefreshDefaultIdbItems compares this value only against 2. Any other value, including
        /// this default of 4, selects the 4SP compact entry for Lite projects.
        /// </summary>
        private double _ny5PlusToneSubpatchMaximum = 4;
        private ProjectType _ny5PlusProjectType;
        private ApplyIdbType _applyIdbType;
        /// <summary>
        /// Holds display strings for the default idb choices of the current series.
        /// RefreshDefaultIdbItems clears and refills this same instance rather than replacing it.
        /// </summary>
        private ObservableCollection<string> _defaultIdbItems;
        private DefaultIdbType _defaultIdb;
        #endregion

        #region Properties
        public string ProjectName
        {
            get { return this._projectName; }
            set
            {
                if (this._projectName == value)
                {
                    return;
                }
                // The name is stored as typed. Character and path checks happen only in ExecuteOk.
                this._projectName = value;
                this.RaisePropertyChanged("ProjectName");
            }
        }

        public string ProjectDirectory
        {
            get { return this._projectDirectory; }
            set
            {
                if (this._projectDirectory == value)
                {
                    return;
                }
                this._projectDirectory = value;
                this.RaisePropertyChanged("ProjectDirectory");
            }
        }

        /// <summary>
        /// Gets or sets the selected link idb path.
        /// </summary>
        /// <value>The selected link idb path.</value>
        public string LinkIdbPath
        {
            get { return this._linkIdbPath; }
            set
            {
                if (this._linkIdbPath == value)
                {
                    return;
                }
                this._linkIdbPath = value;
                this.RaisePropertyChanged("LinkIdbPath");
            }
        }

        public List<string> IcSeriesItems
        {
            get { return this._icSeriesItems; }
            set
            {
                this._icSeriesItems = value;
                this.RaisePropertyChanged("IcSeriesItems");
            }
        }

        public IcSeries IcSeries
        {
            get { return this._icSeries; }
            set
            {
                // Every real change of series rebuilds the default idb list, and the rebuild may
                // reset DefaultIdb to the first entry for that series.
                if (this._icSeries == value) return;
                this._icSeries = value;
                this.RaisePropertyChanged("IcSeries");
                this.RefreshDefaultIdbItems(this._icSeries);
            }
        }

        public ProjectType Ny5PlusProjectType
        {
            get { return this._ny5PlusProjectType; }
            set
            {
                if (this._ny5PlusProjectType == value)
                {
                    return;
                }
                this._ny5PlusProjectType = value;
                this.RaisePropertyChanged("Ny5PlusProjectType");
                // The NY5Plus list depends on the project type, so the list is rebuilt even though
                // the series did not change. For NX1, NY6 and NY7 the rebuild produces the same
                // three GM entries as before.
                this.RefreshDefaultIdbItems(this._icSeries);
            }
        }

        public double Ny5PlusToneSubpatchMaximum
        {
            get { return this._ny5PlusToneSubpatchMaximum; }
            set
            {
                if (this._ny5PlusToneSubpatchMaximum == value)
                {
                    return;
                }
                this._ny5PlusToneSubpatchMaximum = value;
                this.RaisePropertyChanged("Ny5PlusToneSubpatchMaximum");
                // Only a value of exactly 2 changes the outcome of the rebuild. 2 selects the 2SP
                // entry and every other value selects the 4SP entry, and only for NY5Plus Lite
                // projects.
                this.RefreshDefaultIdbItems(this._icSeries);
            }
        }

        public ApplyIdbType ApplyIdbType
        {
            get { return this._applyIdbType; }
            set
            {
                if (this._applyIdbType == value)
                {
                    return;
                }
                this._applyIdbType = value;
                this.RaisePropertyChanged("ApplyIdbType");
            }
        }

        public ObservableCollection<string> DefaultIdbItems
        {
            get { return this._defaultIdbItems; }
            set
            {
                // This setter replaces the instance and always notifies. RefreshDefaultIdbItems,
                // by contrast, edits the existing instance in place.
                this._defaultIdbItems = value;
                this.RaisePropertyChanged("DefaultIdbItems");
            }
        }

        public DefaultIdbType DefaultIdb
        {
            get { return this._defaultIdb; }
            set
            {
                if (this._defaultIdb == value)
                {
                    return;
                }
                this._defaultIdb = value;
                this.RaisePropertyChanged("DefaultIdb");
            }
        }
        #endregion

        #region Commands

        private RelayCommand _projectDirectoryBrowser;
        private RelayCommand _linkIdbFileBrowser;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        public RelayCommand ProjectDirectoryBrowserCommand
        {
            get
            {
                // The command is created lazily on first access and cached, like the other
                // commands in this region.
                return this._projectDirectoryBrowser ?? (this._projectDirectoryBrowser = new RelayCommand(ExecuteProjectDirectoryBrowser));
            }
        }

        /// <summary>
        /// Gets the link idb file browser command.
        /// </summary>
        /// <value>The link idb file browser command.</value>
        public RelayCommand LinkIdbBrowserCommand
        {
            get
            {
                return this._linkIdbFileBrowser ?? (this._linkIdbFileBrowser = new RelayCommand(ExecuteLinkIdbFileBrowser));
            }
        }

        public RelayCommand<Window> OkCommand
        {
            get
            {
                return this._ok ?? (this._ok = new RelayCommand<Window>(this.ExecuteOk));
            }
        }

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return this._cancel ?? (this._cancel = new RelayCommand<Window>(this.ExecuteCancel));
            }
        }
        #endregion

        #region Methods

        public NewProjectViewModel()
        {
            // Gives the dialog a ready-made project name, so the empty-name check in ExecuteOk
            // only fails if the user clears it.
            this._projectName = "MyProject";
            this._icSeriesItems = new List<string>();
            string item1 = EnumUtility.GetDescription(IcSeries.NX1);
            string item2 = EnumUtility.GetDescription(IcSeries.NY5Plus);
            string item3 = EnumUtility.GetDescription(IcSeries.NY6);
            string item4 = EnumUtility.GetDescription(IcSeries.NY7);
            // This replaces the empty list created two lines above. The order here is the order in
            // which the series appear in the dialog.
            this._icSeriesItems = new List<string> { item1, item2, item3, item4 };
            this._icSeries = IcSeries.NY7;
            this._defaultIdbItems = new ObservableCollection<string>();
            // With NY7 selected this fills the three GM entries. DefaultIdb is moved to
            // GM_Ultimate unless it already holds one of the three GM values.
            this.RefreshDefaultIdbItems(this._icSeries);
        }

        /// <summary>
        /// Returns true when the string holds a backslash or any of / : * ? &lt; &gt; |, and
        /// returns false for an empty string. For example, 'a:b' gives true and 'song_1' gives
        /// false.
        /// </summary>
        private bool ContainsSpecialCharacter(string str)
        {
            bool containsFlag = false;

            if (str != string.Empty)
            {
                // The backslash test covers the whole string, so the character loop runs only when
                // no backslash is present.
                if (str.Contains("\\"))
                {
                    containsFlag = true;
                }
                else
                {
                    char[] chars = str.ToCharArray();
                    foreach (char ch in chars)
                    {
                        if (ch == '/' ||
                            ch == ':' ||
                            ch == '*' ||
                            ch == '?' ||
                            ch == '<' ||
                            ch == '>' ||
                            ch == '|')
                        {
                            containsFlag = true;
                            // Stops at the first forbidden character, because one is enough to
                            // decide the result.
                            break;
                        }
                    }
                }
            }
            return containsFlag;
        }

        private void ExecuteProjectDirectoryBrowser()
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            // The browser starts at the current directory only if that folder still exists.
            // Otherwise the dialog opens at its own default location.
            if (Directory.Exists(this._projectDirectory))
            {
                dialog.SelectedPath = this._projectDirectory;
            }
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // A trailing backslash is kept or added so that ExecuteOk can build the project
                // path by plain concatenation. For example, C:\Work becomes C:\Work\, while C:\ is
                // already correct and stays unchanged.
                if (!dialog.SelectedPath.EndsWith("\\"))
                {
                    this._projectDirectory = dialog.SelectedPath + "\\";
                }
                else
                {
                    this._projectDirectory = dialog.SelectedPath;
                }

                // The field is written directly, bypassing the setter, so the notification is
                // raised here by hand, even when the chosen path equals the old one.
                this.RaisePropertyChanged("ProjectDirectory");
            }
        }

        private void ExecuteLinkIdbFileBrowser()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // The filter lists only files with the idb2 or idb3 extension.
            const string filter = "Instrument DataBase File (*.idb2;*.idb3)|*.idb2;*.idb3";
            openFileDialog.Filter = filter;
            bool? result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true means a file was picked,
            // so cancelling leaves LinkIdbPath unchanged.
            if (result == true)
            {
                this._linkIdbPath = openFileDialog.FileName;
                this.RaisePropertyChanged("LinkIdbPath");
            }
        }

        private void ExecuteOk(Window window)
        {
            // The checks run in this order: empty name, empty directory, invalid file-name
            // characters in the name, missing linked file, invalid path characters, path length,
            // and finally an existing project file. The first failure shows an error box and
            // returns, which leaves the window open.
            if (this._projectName == string.Empty || this._projectName == "")
            {
                MessageBox.Show(MessageService.GetMessage(43),
                                                "Q-MIDI",
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Error);

                return;
            }
            if (this._projectDirectory == string.Empty || this._projectDirectory == "")
            {
                MessageBox.Show(MessageService.GetMessage(61),
                                                "Q-MIDI",
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Error);

                return;
            }

            if (AppUtility.ContainsInvalidFileNameChars(_projectName))
            {
                MessageBox.Show(MessageService.GetMessage(42),
                                                "Q-MIDI",
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Error);

                return;
            }

            // The linked file is checked only when the user chose to link one. A null path, an
            // empty path, or a path to a file that does not exist all fail this check.
            if (this.ApplyIdbType == ApplyIdbType.LinkIdb)
            {
                bool isExist = true;
                if (this._linkIdbPath != null && this._linkIdbPath != string.Empty)
                {
                    isExist = File.Exists(this._linkIdbPath);
                }
                else
                {
                    isExist = false;
                }
                if (!isExist)
                {
                    MessageBox.Show(MessageService.GetMessage(12),
                                                    "Q-MIDI",
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Error);
                    return;
                }
            }

            // No separator is inserted between the directory and the name, so the directory must
            // end with a backslash, as the browser command leaves it. For example, C:\Work\ and
            // Song give C:\Work\Song\Song.mpr3.
            string newProjectPath = this.ProjectDirectory + this.ProjectName + @"\" + this.ProjectName + ".mpr3";

            if (AppUtility.ContainsInvalidPathChars(newProjectPath))
            {
                MessageBox.Show(MessageService.GetMessage(42),
                                                "Q-MIDI",
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Error);

                return;
            }

            // The length rule lives in AppUtility. It runs after the character check, so only
            // well-formed paths reach it.
            if (!AppUtility.IsValidFilePathLength(newProjectPath))
            {
                MessageBox.Show(MessageService.GetMessage(75),
                                                "Q-MIDI",
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Error);

                return;
            }

            // An existing project file is not treated as an error. The user is asked, only
            // answering No keeps the dialog open, and Yes continues to the close below.
            if (File.Exists(newProjectPath))
            {
                if (MessageBox.Show(MessageService.GetMessage(64),
                                                "Q-MIDI",
                                                MessageBoxButton.YesNo,
                                                MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // As in the cancel command, a null window skips the close even after every check has
            // passed.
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

        private void RefreshDefaultIdbItems(IcSeries icSeries)
        {
            // The list is cleared in place, so the bound collection instance stays the same and
            // the view receives the removals and additions as they happen.
            this._defaultIdbItems.Clear();
            switch (icSeries)
            {

                // NX1, NY6 and NY7 share the same three GM entries. The current DefaultIdb is kept
                // when it is one of those three values, and otherwise it is reset to GM_Ultimate.
                case IcSeries.NX1:
                case IcSeries.NY6:
                case IcSeries.NY7:
                    var item1 = EnumUtility.GetDescription(DefaultIdbType.GM_Ultimate);
                    var item2 = EnumUtility.GetDescription(DefaultIdbType.GM_Vintage);
                    var item3 = EnumUtility.GetDescription(DefaultIdbType.GM_LE);
                    this._defaultIdbItems.Add(item1);
                    this._defaultIdbItems.Add(item2);
                    this._defaultIdbItems.Add(item3);
                    if (this._defaultIdb != DefaultIdbType.GM_Ultimate &&
                        this._defaultIdb != DefaultIdbType.GM_Vintage &&
                        this._defaultIdb != DefaultIdbType.GM_LE)
                    {
                        this._defaultIdb = DefaultIdbType.GM_Ultimate;
                    }
                    break;
                // For NY5Plus the selection is always overwritten, unlike the GM case. A Lite
                // project gets one compact entry chosen by the subpatch maximum, and any other
                // project type gets the three NY5plus GM entries with NY5plus_GM_Ultimate
                // selected.
                case IcSeries.NY5Plus:
                    if (this._ny5PlusProjectType == ProjectType.Lite)
                    {
                        // The comparison is an exact match with 2.0. A maximum of 2 picks the 2SP
                        // entry, and any other value, such as the default 4 or 3, picks the 4SP
                        // entry.
                        if (this._ny5PlusToneSubpatchMaximum == 2d)
                        {
                            var item1NY5 = EnumUtility.GetDescription(DefaultIdbType.NY5plus_Compact_2SP);
                            this._defaultIdbItems.Add(item1NY5);
                            this._defaultIdb = DefaultIdbType.NY5plus_Compact_2SP;
                        }
                        else
                        {
                            var item2NY5 = EnumUtility.GetDescription(DefaultIdbType.NY5plus_Compact_4SP);
                            this._defaultIdbItems.Add(item2NY5);
                            this._defaultIdb = DefaultIdbType.NY5plus_Compact_4SP;
                        }
                    }
                    else
                    {
                        var item1NY5 = EnumUtility.GetDescription(DefaultIdbType.NY5plus_GM_Ultimate);
                        var item2NY5 = EnumUtility.GetDescription(DefaultIdbType.NY5plus_GM_Vintage);
                        var item3NY5 = EnumUtility.GetDescription(DefaultIdbType.NY5plus_GM_LE);
                        this._defaultIdbItems.Add(item1NY5);
                        this._defaultIdbItems.Add(item2NY5);
                        this._defaultIdbItems.Add(item3NY5);
                        this._defaultIdb = DefaultIdbType.NY5plus_GM_Ultimate;
                    }
                    break;
            }
            // Both notifications are raised after the switch because the fields were changed
            // directly, bypassing their setters. A series that the switch does not handle, such as
            // NY8L, leaves the list empty and DefaultIdb unchanged.
            this.RaisePropertyChanged("DefaultIdbItems");
            this.RaisePropertyChanged("DefaultIdb");
        }

        /// <summary>
        /// Prepares the dialog for a given series. NY8L gets a series list holding only itself, and
        /// any other value gets the four entries in the constructor's order.
        /// </summary>
        public void Initialize(IcSeries icSeries)
        {
            // The plain List is edited in place, and this method raises no change notification for
            // IcSeriesItems or IcSeries.
            this._icSeriesItems.Clear();
            if (icSeries == IcSeries.NY8L)
            {
                var item1 = EnumUtility.GetDescription(IcSeries.NY8L);
                this._icSeriesItems.Add(item1);
            }
            else
            {
                var item1 = EnumUtility.GetDescription(IcSeries.NX1);
                var item2 = EnumUtility.GetDescription(IcSeries.NY5Plus);
                var item3 = EnumUtility.GetDescription(IcSeries.NY6);
                var item4 = EnumUtility.GetDescription(IcSeries.NY7);
                this._icSeriesItems.Add(item1);
                this._icSeriesItems.Add(item2);
                this._icSeriesItems.Add(item3);
                this._icSeriesItems.Add(item4);
            }

            // The field is written directly, skipping the setter's equality check, so the default
            // idb list is rebuilt on every call, even for the series already selected.
            this._icSeries = icSeries;
            this.RefreshDefaultIdbItems(this._icSeries);
        }
        #endregion
    }
}
