/*
 * Wraps the editor's modal interactions behind IDialogService: file and folder pickers, project
 * and IDB creation, node, marker, demo-setting and rename editors, message boxes and a progress
 * window. Callers get back plain paths, settings objects or null and never handle the windows
 * themselves. Most methods follow one pattern: build a view model from the arguments, attach it to
 * a window owned by the main window when one exists, call ShowDialog, and copy results out only
 * when it returns true. File pickers share a set of per-kind remembered folders that take over
 * from the caller's starting folder once a pick of that kind has been confirmed. The progress
 * window is the one lasting piece of window state: ShowProcessWindow stores it,
 * SetProcessWindowValue and CloseProcessWindow act on it, and a cancel press comes back out
 * through ProcessCancelled.
 */
using Microsoft.Win32;
using Nyquest.Audio;
using Nyquest.Audio.Midi;
using Q_Midi.SharedComponent;
using Q_Midi.SharedComponent.View;
using Q_Midi.SharedComponent.ViewModel;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using Q_Midi.View;
using Q_Midi.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace Q_Midi.Model
{
    /// <summary>
    /// State lives only in the fields below. A new instance starts with every remembered folder
    /// empty and no progress window, so the first pick of each kind opens wherever the caller or
    /// the dialog's own default points.
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Subfolder beside the project's .mpr3 file where NewProject2 places a newly created IDB.
        /// For example, a project at C:\Work\Song\Song.mpr3 gives C:\Work\Song\Instrument
        /// DataBase\Song.idb3.
        /// </summary>
        private const string _idbDirectoryName = "Instrument DataBase";
        private const string _midDirectoryName = "MIDI";
        /// <summary>
        /// Window opened by the most recent ShowProcessWindow call. It is null until that first
        /// call, and SetProcessWindowValue and CloseProcessWindow do nothing while it is null.
        /// </summary>
        private ProcessWindow _processWindow;

        /// <summary>
        /// Remembered folders, one field per file kind, each empty until a dialog of that kind is
        /// confirmed. A picker uses the remembered folder only when it is non-empty and still
        /// exists on disk, so a deleted folder falls back to the caller's starting folder. Several
        /// methods share one field. For example, the add, open, import and export pickers for Ev1
        /// all read and write _previousEv1Directory.
        /// </summary>
        private string _previousMprDirectory = string.Empty;
        private string _previousMidDirectory = string.Empty;
        private string _previousMpkDirectory = string.Empty;
        private string _previousIdbDirectory = string.Empty;
        private string _previousWavDirectory = string.Empty;
        private string _previousEv1Directory = string.Empty;
        private string _previousEv2Directory = string.Empty;
        private string _previousEnvFileDirectory = string.Empty;
        private string _previousAdsrEnvFileDirectory = string.Empty;
        private string _previousInsFileDirectory = string.Empty;
        private string _previousMd2FileDirectory = string.Empty;
        private string _previousEnvelopeFileDirectory = string.Empty;
        /// <summary>
        /// Kept apart from _previousIdbDirectory, so the legacy *.idb picker in OpenNy5Idb and the
        /// newer IDB pickers remember their folders independently of each other.
        /// </summary>
        private string _previousOldIdbDirectory = string.Empty;

        /// <summary>
        /// Raised when Cancel is pressed in the progress dialog.
        /// </summary>
        public event EventHandler ProcessCancelled;

        /// <summary>
        /// Shows the shared new-project window and returns the settings the view model generates,
        /// or null when the window is cancelled. NX1, NY5Plus and NY6 map to the shared series of
        /// the same name. Any other value, including the NY7 default, lands on NY7.
        /// </summary>
        public NewProjectSettings NewProject(string initialDirectory, IcSeries icSeries = IcSeries.NY7)
        {
            NewProjectSettings settings = null;
            SharedComponent.ViewModel.NewProjectViewModel vm = new SharedComponent.ViewModel.NewProjectViewModel()
            {
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
            };
            if (icSeries == IcSeries.NX1)
            {
                vm.IcSeries = SharedComponent.IcSeries.NX1;
            }
            else if (icSeries == IcSeries.NY5Plus)
            {
                vm.IcSeries = SharedComponent.IcSeries.NY5Plus;
            }
            else if (icSeries == IcSeries.NY6)
            {
                vm.IcSeries = SharedComponent.IcSeries.NY6;
            }
            else
            {
                vm.IcSeries = SharedComponent.IcSeries.NY7;
            }

            // The caller's folder is applied only when it is non-empty and exists on disk.
            // Otherwise Directory keeps whatever the view model set for itself. A null folder is
            // also skipped, because Directory.Exists returns false for null.
            if (initialDirectory != string.Empty && Directory.Exists(initialDirectory))
            {
                vm.Directory = initialDirectory;
            }
            NewProjectWindow dialog = new NewProjectWindow()
            {
                DataContext = vm
            };
            // The owner is set only when an application main window exists. Without one, the
            // dialog still opens, just unowned.
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            if (true == dialog.ShowDialog())
            {
                settings = vm.GenerateNewProjectSettings();
            }
            return settings;
        }

        /// <summary>
        /// Runs the newer new-project window and builds a QMidiProject from it. The project gets
        /// the .mpr3 path, one or two demo settings for the chosen chip series and, except for
        /// NY8L, an IDB file entry. Returns null when the window is cancelled, and also when the
        /// chosen default IDB cannot be found next to the executable.
        /// </summary>
        public QMidiProject NewProject2(Window owner, string initialDirectory, IcSeries icSeries = IcSeries.NY7)
        {
            QMidiProject project = null;

            ViewModel.NewProjectViewModel vm = new ViewModel.NewProjectViewModel();
            // Initialize runs for the requested series before anything else is read, so
            // ProjectName used in the empty-folder branch below is the value present after
            // Initialize.
            vm.Initialize(icSeries);

            string exeDirectory = AppUtility.GetExeDirectory();

            // ProjectDirectory always ends with a backslash, because later paths are built by
            // plain string concatenation. With an empty folder, exe folder C:\App and name Song
            // give C:\App\Song\. C:\Work becomes C:\Work\, and C:\Work\ is kept as it is.
            if (initialDirectory == string.Empty)
            {
                vm.ProjectDirectory = exeDirectory + @"\" + vm.ProjectName + @"\";
            }
            else if (!initialDirectory.EndsWith("\\"))
            {
                vm.ProjectDirectory = initialDirectory + @"\";
            }
            else
            {
                vm.ProjectDirectory = initialDirectory;
            }


            NewProjectWindow3 dialog = new NewProjectWindow3()
            {
                DataContext = vm,
                Owner = owner,
            };
            if (true == dialog.ShowDialog())
            {
                // The project file sits in a subfolder named after the project. ProjectDirectory
                // C:\Work\ with ProjectName Song gives C:\Work\Song\Song.mpr3.
                string mprFilePath = vm.ProjectDirectory + vm.ProjectName + @"\" + vm.ProjectName + ".mpr3";
                // An existing file at that path is deleted before the new QMidiProject is
                // constructed, so no earlier project file remains under the new project's name.
                if (File.Exists(mprFilePath))
                {
                    File.Delete(mprFilePath);
                }

                project = new QMidiProject(mprFilePath);

                // Each series adds its own demo setting and makes it current. NY7 adds both an
                // NY7a and an NY7bc setting and makes NY7bc current. A series not listed here adds
                // no demo setting at all.
                switch (vm.IcSeries)
                {
                    case IcSeries.NX1:
                        Nx1DemoSetting nx1Setting = new Nx1DemoSetting();
                        project.DemoSettings.Add(nx1Setting);
                        project.DemoSettings.Current = nx1Setting;
                        break;
                    case IcSeries.NY5Plus:
                        // NY5Plus stores the project type and tone subpatch maximum chosen in the
                        // window. The type is read again below to mark the IDB of a Lite project
                        // as ReducedMidi.
                        Ny5PlusDemoSetting setting5 = new Ny5PlusDemoSetting()
                        {
                            Type = vm.Ny5PlusProjectType,
                            ToneSubpatchMaximum = (int)vm.Ny5PlusToneSubpatchMaximum,
                        };
                        project.DemoSettings.Add(setting5);
                        project.DemoSettings.Current = setting5;
                        break;
                    case IcSeries.NY6:
                        Ny6DemoSetting setting6 = new Ny6DemoSetting();
                        project.DemoSettings.Add(setting6);
                        project.DemoSettings.Current = setting6;
                        break;
                    case IcSeries.NY7:
                        Ny7aDemoSetting ny7aSetting = new Ny7aDemoSetting();
                        Ny7bcDemoSetting ny7bcSetting = new Ny7bcDemoSetting();
                        project.DemoSettings.Add(ny7aSetting);
                        project.DemoSettings.Add(ny7bcSetting);
                        project.DemoSettings.Current = ny7bcSetting;
                        break;
                    case IcSeries.NY8L:
                        Ny8LDemoSetting ny8LSetting = new Ny8LDemoSetting();
                        project.DemoSettings.Add(ny8LSetting);
                        project.DemoSettings.Current = ny8LSetting;
                        break;
                    default:
                        break;
                }

                // NY8L projects get no IDB entry. Every other series starts from a fresh IdbFile
                // and fills it according to ApplyIdbType.
                if (vm.IcSeries != IcSeries.NY8L)
                {
                    IdbFile idbFile = new IdbFile();
                    // NewIdb places the file in the Instrument DataBase subfolder beside the
                    // project file and names it after the project, e.g. C:\Work\Song\Instrument
                    // DataBase\Song.idb3. Any existing file at that path is deleted first.
                    if (vm.ApplyIdbType == ApplyIdbType.NewIdb)
                    {
                        string idbDirectory = Path.GetDirectoryName(project.FilePath) + @"\" + _idbDirectoryName;
                        idbFile.FilePath = idbDirectory + "\\" + vm.ProjectName + ".idb3";
                        if (File.Exists(idbFile.FilePath))
                        {
                            File.Delete(idbFile.FilePath);
                        }
                    }
                    else if (vm.ApplyIdbType == ApplyIdbType.LinkIdb)
                    {
                        // LinkIdb uses the linked path only if it is non-empty and the file
                        // exists. Otherwise idbFile becomes null, and the project is returned
                        // without any IDB entry.
                        if (vm.LinkIdbPath != null && vm.LinkIdbPath != string.Empty)
                        {
                            if (File.Exists(vm.LinkIdbPath))
                            {
                                idbFile.FilePath = vm.LinkIdbPath;
                            }
                            else
                            {
                                idbFile = null;
                            }
                        }
                        else
                        {
                            idbFile = null;
                        }
                    }
                    else if (vm.ApplyIdbType == ApplyIdbType.DefaultIdb)
                    {
                        // DefaultIdb takes the enum value's name plus .idb3 and looks it up in the
                        // Example folder under the executable's folder. If that file is missing,
                        // the user sees an error and the method returns null instead of the
                        // project built so far.
                        string defaultIdbFileName = vm.DefaultIdb.ToString() + ".idb3";
                        string exampleIdbPath = Path.Combine(exeDirectory, "Example" + "\\" + defaultIdbFileName);
                        if (File.Exists(exampleIdbPath))
                        {
                            idbFile.FilePath = exampleIdbPath;
                        }
                        else
                        {
                            MessageBox.Show(MessageService.GetMessage((int)NewProjectMessageCode.DefaultIdbNotExist), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                            return null;
                        }
                    }

                    if (idbFile != null)
                    {
                        // A Lite NY5Plus project marks its IDB as ReducedMidi before the IDB is
                        // added and made current.
                        if (vm.IcSeries == IcSeries.NY5Plus && vm.Ny5PlusProjectType == ProjectType.Lite)
                        {
                            idbFile.Type = IdbType.ReducedMidi;
                        }
                        project.IdbFiles.Add(idbFile);
                        project.CurrentIdbFile = idbFile;
                    }
                }
            }
            return project;
        }

        /// <summary>
        /// Works like OpenProject, but the filter also accepts .mpj, .mpj2 and .spr files. Returns
        /// the chosen path, or an empty string on cancel.
        /// </summary>
        public string OpenProject2(Window owner)
        {
            string filePath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("OpenProject"),
                Filter = $"{Constants.ProgramTitle} Project File|*.mpr;*.mpr3;*.mpj;*.mpj2;*.spr",
                RestoreDirectory = true,
            };
            if (true == dialog.ShowDialog(owner))
            {
                filePath = dialog.FileName;
            }
            return filePath;
        }

        /// <summary>
        /// Lets the user pick an .mpr or .mpr3 file in a dialog owned by the given window. Returns
        /// an empty string on cancel. No remembered folder is read or written.
        /// </summary>
        public string OpenProject(Window owner)
        {
            string filePath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("OpenProject"),
                Filter = $"{Constants.ProgramTitle} Project File|*.mpr;*.mpr3",
                RestoreDirectory = true,
            };
            if (true == dialog.ShowDialog(owner))
            {
                filePath = dialog.FileName;
            }
            return filePath;
        }

        /// <summary>
        /// Save-as picker for .mpr3 files. Returns the typed path, or an empty string on cancel.
        /// This dialog is shown without an owner argument.
        /// </summary>
        public string SaveProject()
        {
            string filePath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                AddExtension = true,
                Title = UiService.GetValueByKey("SaveProjectAs"),
                Filter = $"{Constants.ProgramTitle} Project File|*.mpr3",
                RestoreDirectory = true,
            };
            if (true == dialog.ShowDialog())
            {
                filePath = dialog.FileName;
            }
            return filePath;
        }

        /// <summary>
        /// Folder picker that returns the selected path, or an empty string unless it is closed
        /// with OK.
        /// </summary>
        public string SaveProject2()
        {
            string directory = string.Empty;
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                directory = dialog.SelectedPath;
            }
            return directory;
        }

        /// <summary>
        /// Picks a single .md2 file under a fixed English title. Returns an empty string on cancel
        /// and does not use a remembered folder.
        /// </summary>
        public string AddNy5Idb()
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = "Add NY5 IDB",
                Filter = $"{Constants.ProgramTitle} IDB File|*.md2",
                RestoreDirectory = true,
            };

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
            }

            return filepath;
        }

        /// <summary>
        /// Asks for a new IDB name and folder through NewIdbWindow and returns the combined path,
        /// adding .idb3 when it is missing. Returns an empty string on cancel. The default name
        /// offered is MyIDB.
        /// </summary>
        public string NewIdb(string initialDirectory)
        {
            string idbFilePath = string.Empty;
            NewIdbViewModel vm = new NewIdbViewModel();
            // The backslash is appended here because the full path is later formed by
            // concatenating the directory and the file name with no separator.
            vm.IdbFileDirectory = initialDirectory + "\\";
            vm.IdbFileName = "MyIDB";
            NewIdbWindow view = new NewIdbWindow();
            view.DataContext = vm;

            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }

            if (true == view.ShowDialog())
            {
                // Directory C:\Proj\ and name MyIDB give C:\Proj\MyIDB.idb3. A name already ending
                // in .IDB3, in any letter case, is left unchanged, because the check lower-cases
                // the path first.
                idbFilePath = vm.IdbFileDirectory + vm.IdbFileName;
                if (!idbFilePath.ToLower().EndsWith(".idb3"))
                {
                    idbFilePath += ".idb3";
                }
            }

            return idbFilePath;
        }

        /// <summary>
        /// Picks a legacy *.idb file through the Windows Forms dialog. A name with invalid
        /// characters shows an error and the method returns an empty string. The folder is still
        /// remembered in that case, so the next pick reopens there.
        /// </summary>
        public string OpenNy5Idb()
        {
            string filepath = string.Empty;
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Title = UiService.GetValueByKey("ConvertIdb"),
                Filter = "Instrument DataBase|*.idb",
                RestoreDirectory = true,
            };
            if (_previousOldIdbDirectory != string.Empty && Directory.Exists(_previousOldIdbDirectory))
            {
                dialog.InitialDirectory = _previousOldIdbDirectory;
            }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only the name without its extension is checked, so characters in the folder part
                // or the extension do not trigger the error.
                if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileNameWithoutExtension(dialog.FileName)))
                {
                    MessageBox.Show(MessageService.GetMessage((int)GeneralMessageCode.InvalidName), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    filepath = dialog.FileName;
                }
                _previousOldIdbDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Picks an .idb2, .idb3 or .sf2 file. The caller's initialDirectory is set first and is
        /// then replaced by _previousIdbDirectory whenever that folder exists. Rejected names are
        /// handled as in OpenNy5Idb: an error, an empty result, and the folder remembered anyway.
        /// </summary>
        public string OpenIdb(string initialDirectory)
        {
            string filepath = string.Empty;
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Title = UiService.GetValueByKey("OpenIDB"),
                Filter = "Instrument DataBase|*.idb2;*.idb3|SoundFont 2.0|*.sf2",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            if (_previousIdbDirectory != string.Empty && Directory.Exists(_previousIdbDirectory))
            {
                dialog.InitialDirectory = _previousIdbDirectory;
            }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileNameWithoutExtension(dialog.FileName)))
                {
                    MessageBox.Show(MessageService.GetMessage((int)GeneralMessageCode.InvalidName), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    filepath = dialog.FileName;
                }
                _previousIdbDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Same as OpenIdb, except the first filter also accepts legacy .idb files. Both methods
        /// read and write _previousIdbDirectory.
        /// </summary>
        public string OpenIdb2(string initialDirectory)
        {
            string filepath = string.Empty;
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Title = UiService.GetValueByKey("OpenIDB"),
                Filter = "Instrument DataBase|*.idb;*.idb2;*.idb3|SoundFont 2.0|*.sf2",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            if (_previousIdbDirectory != string.Empty && Directory.Exists(_previousIdbDirectory))
            {
                dialog.InitialDirectory = _previousIdbDirectory;
            }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileNameWithoutExtension(dialog.FileName)))
                {
                    MessageBox.Show(MessageService.GetMessage((int)GeneralMessageCode.InvalidName), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    filepath = dialog.FileName;
                }
                _previousIdbDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Save picker for .idb3 files that shares _previousIdbDirectory with the IDB open pickers,
        /// so saving and opening IDBs return to the same folder. An invalid name is reported and
        /// gives an empty string, but its folder is still remembered.
        /// </summary>
        public string SaveAsIdb(string initialDirectory)
        {
            string filepath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                AddExtension = true,
                Title = UiService.GetValueByKey("SaveIDBAs"),
                Filter = $"{Constants.ProgramTitle} Instrument DataBase|*.idb3",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            if (_previousIdbDirectory != string.Empty && Directory.Exists(_previousIdbDirectory))
            {
                dialog.InitialDirectory = _previousIdbDirectory;
            }
            if (true == dialog.ShowDialog())
            {
                if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileNameWithoutExtension(dialog.FileName)))
                {
                    MessageBox.Show(MessageService.GetMessage((int)GeneralMessageCode.InvalidName), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    filepath = dialog.FileName;
                }
                _previousIdbDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Multi-select .mid picker. Returns null both on cancel and when any selected name fails
        /// the character check, so the selection is accepted as a whole or not at all.
        /// </summary>
        public string[] AddMidi(string initialDirectory)
        {
            string[] filepaths = null;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("AddMIDI"),
                Filter = "MIDI File|*.mid",
                Multiselect = true,
            };
            // The caller's folder is set first and is then replaced by the remembered MIDI folder
            // if that folder exists. This method and OpenMidi both read and write
            // _previousMidDirectory.
            dialog.InitialDirectory = initialDirectory;
            if (_previousMidDirectory != string.Empty && Directory.Exists(_previousMidDirectory))
            {
                dialog.InitialDirectory = _previousMidDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                bool isValid = true;
                // The loop stops at the first bad name. If three files are picked and only the
                // second fails, all three are rejected and one error message is shown.
                foreach (var filePath in dialog.FileNames)
                {
                    var fileName = Path.GetFileNameWithoutExtension(filePath);
                    if (AppUtility.ContainsInvalidFileNameChars(fileName))
                    {
                        isValid = false;
                        break;
                    }
                }

                if (isValid)
                {
                    filepaths = dialog.FileNames;
                }
                else
                {
                    MessageBox.Show(MessageService.GetMessage((int)GeneralMessageCode.InvalidName), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // The remembered folder is taken from the last selected path. It is updated even
                // when the selection was rejected.
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousMidDirectory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Single .mid picker. An invalid name shows an error and returns an empty string, and the
        /// folder is remembered either way.
        /// </summary>
        public string OpenMidi(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = false,
                Title = UiService.GetValueByKey("OpenMIDI"),
                Filter = Constants.ProgramTitle + " MIDI File|*.mid",
                InitialDirectory = initialDirectory,
            };
            if (_previousMidDirectory != string.Empty && Directory.Exists(_previousMidDirectory))
            {
                dialog.InitialDirectory = _previousMidDirectory;
            }
            if (true == dialog.ShowDialog())
            {
                if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileNameWithoutExtension(dialog.FileName)))
                {
                    MessageBox.Show(MessageService.GetMessage((int)GeneralMessageCode.InvalidName), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    filepath = dialog.FileName;
                }
                _previousMidDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Save picker pre-filled from an existing path, so C:\Songs\a.mid opens in C:\Songs with
        /// a.mid as the name. Returns an empty string on cancel and leaves the remembered folders
        /// alone.
        /// </summary>
        public string SaveMidiAs(string filePath)
        {
            string filepath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                AddExtension = true,
                Title = UiService.GetValueByKey("SaveMIDIAs"),
                Filter = Constants.ProgramTitle + " MIDI File|*.mid",
                RestoreDirectory = true,
                InitialDirectory = Path.GetDirectoryName(filePath),
                FileName = Path.GetFileName(filePath),
            };
            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
            }
            return filepath;
        }

        /// <summary>
        /// Lets the user choose a replacement patch from newPatches for oldFullPatchName. Returns
        /// the chosen full patch name, or an empty string on cancel.
        /// </summary>
        public string ChangePatch(string oldFullPatchName, string newFullPatchName, List<string> newPatches)
        {
            string fullPatchName = string.Empty;

            ChangePatchWindow dialog = new ChangePatchWindow();
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }

            ChangePatchViewModel vm = new ChangePatchViewModel()
            {
                OriginalPatch = oldFullPatchName,
                NewPatch = oldFullPatchName,
                NewPatches = newPatches
            };
            // A non-empty suggestion replaces the original as the window's starting choice. With
            // old name Piano and an empty suggestion, the window opens with Piano as both the
            // original and the new patch.
            if (newFullPatchName != string.Empty)
            {
                vm.NewPatch = newFullPatchName;
            }
            dialog.DataContext = vm;
            if (true == dialog.ShowDialog())
            {
                fullPatchName = vm.NewPatch;
            }
            return fullPatchName;
        }

        /// <summary>
        /// Save picker for .mpk files with the default name MyMpk. It starts in the remembered
        /// package folder, or in the executable folder when there is none yet, because
        /// Directory.Exists is false for the initial empty string.
        /// </summary>
        public string ExportMidiPackage()
        {
            string filePath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                AddExtension = true,
                Title = UiService.GetValueByKey("ExportMidiPackage"),
                Filter = "MIDI Package File|*.mpk",
                RestoreDirectory = true,
                FileName = "MyMpk",
            };
            if (Directory.Exists(_previousMpkDirectory))
            {
                dialog.InitialDirectory =  _previousMpkDirectory;
            }
            else
            {
                dialog.InitialDirectory = AppUtility.GetExeDirectory();
            }

            if (true == dialog.ShowDialog())
            {
                filePath = dialog.FileName;
                _previousMpkDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filePath;
        }

        /// <summary>
        /// Folder picker that starts in the folder of the given package file. A null file returns
        /// an empty string without showing a dialog. The chosen folder becomes the remembered
        /// package folder, which ExportMidiPackage and AddMidiPackage also use.
        /// </summary>
        public string ExtractMidiPackage(MidPackFile file)
        {
            string directory = string.Empty;
            if (file != null)
            {
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()
                {
                    Description = UiService.GetValueByKey("ExportMidiPackage"),
                    ShowNewFolderButton = true,
                    SelectedPath = Path.GetDirectoryName(file.FilePath),
                };
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    directory = dialog.SelectedPath;
                    _previousMpkDirectory = dialog.SelectedPath;
                }
            }

            return directory;
        }

        /// <summary>
        /// Open picker for one .mpk file. With no remembered folder, it starts in directory when
        /// that exists, or in the executable folder otherwise; a null directory fails
        /// Directory.Exists and also falls back. With a remembered folder, it starts there unless
        /// the folder was removed, in which case it again uses the executable folder.
        /// </summary>
        public string AddMidiPackage(string directory = null)
        {
            string filePath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = false,
                Title = UiService.GetValueByKey("AddMidiPackage"),
                Filter = "MIDI Package File|*.mpk",
            };

            if (_previousMpkDirectory == string.Empty)
            {
                if (Directory.Exists(directory))
                {
                    dialog.InitialDirectory = directory;
                }
                else
                {
                    dialog.InitialDirectory = AppUtility.GetExeDirectory();
                }
            }
            else
            {
                if (Directory.Exists(_previousMpkDirectory))
                {
                    dialog.InitialDirectory = _previousMpkDirectory;
                }
                else
                {
                    dialog.InitialDirectory = AppUtility.GetExeDirectory();
                }
            }

            if (true == dialog.ShowDialog())
            {
                filePath = dialog.FileName;
                _previousMpkDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filePath;
        }

        /// <summary>
        /// Lets the user choose which project source WAV a new pitch section is based on. The
        /// window lists source names from QMidiProjectService.SourceWavFiles, and the matching
        /// WavFile object is returned.
        /// </summary>
        public WavFile NewPitchSection()
        {
            WavFile sourceWavFile = null;
            NewPitchSectionViewModel vm = new NewPitchSectionViewModel();
            foreach (WavFile wavFile in QMidiProjectService.SourceWavFiles)
            {
                vm.SourceFiles.Add(wavFile.Name);
            }
            // The first source name is preselected. With no source files, CurrentSourceFile is
            // left unset.
            if (QMidiProjectService.SourceWavFiles.Count > 0)
            {
                vm.CurrentSourceFile = vm.SourceFiles[0];
            }
            
            NewPitchSectionWindow dialog = new NewPitchSectionWindow();
            dialog.DataContext = vm;
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                // The chosen name is looked up again among the source files. The first file with
                // that name wins. Null is returned when nothing matches or the window is
                // cancelled.
                foreach (WavFile wavFile in QMidiProjectService.SourceWavFiles)
                {
                    if (wavFile.Name == vm.CurrentSourceFile)
                    {
                        sourceWavFile = wavFile;
                        break;
                    }
                }
            }
            return sourceWavFile;
        }

        /// <summary>
        /// FileOk handler shared by the WAV, Ev1, Ev2, env, ent5 and instrument pickers. It runs
        /// when the user confirms and checks each selected name without its extension. Setting
        /// e.Cancel keeps the dialog open instead of letting ShowDialog return true. The
        /// subpatch-name check runs before the invalid-character check, so a name that fails both
        /// reports the subpatch message.
        /// </summary>
        private void Dialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Senders that are not a FileDialog are ignored, and the dialog closes normally.
            FileDialog dialog = sender as FileDialog;
            if (dialog != null)
            {
                bool isNameValid = true;
                string errorMessage = string.Empty;
                foreach (var filePath in dialog.FileNames)
                {
                    var fileName = Path.GetFileNameWithoutExtension(filePath);
                    if (!AppUtility.CheckSubpatchWavFileName(fileName))
                    {
                        isNameValid = false;
                        errorMessage = MessageService.GetMessage((int)GeneralMessageCode.FileNameNoSubpatch);
                    }
                    else if (AppUtility.ContainsInvalidFileNameChars(fileName))
                    {
                        isNameValid = false;
                        errorMessage = MessageService.GetMessage((int)GeneralMessageCode.InvalidName);
                    }
                    // The loop stops at the first failing name, so the message describes only that
                    // name's problem.
                    if (!isNameValid)
                    {
                        break;
                    }
                }

                if (!isNameValid)
                {
                    MessageBox.Show(errorMessage, Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Multi-select WAV picker guarded by Dialog_FileOk, so every returned path has already
        /// passed both name checks. Returns null on cancel. The folder of the last selected file
        /// becomes the remembered WAV folder.
        /// </summary>
        public string[] AddWav(string initialDirectory)
        {
            string[] filepaths = null;

            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("AddWav"),
                Filter = "Wave|*.wav",
                Multiselect = true,
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };

            // The handler is attached before ShowDialog. Without it, names would reach the caller
            // unchecked.
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousWavDirectory != string.Empty && Directory.Exists(_previousWavDirectory))
            {
                dialog.InitialDirectory = _previousWavDirectory;
            }


            if (true == dialog.ShowDialog())
            {
                filepaths = dialog.FileNames;
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousWavDirectory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Single WAV picker that shares _previousWavDirectory and the FileOk name checks with
        /// AddWav. Returns an empty string on cancel.
        /// </summary>
        public string OpenWav(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("OpenWav"),
                Filter = "Wave|*.wav",
                Multiselect = false,
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousWavDirectory != string.Empty && Directory.Exists(_previousWavDirectory))
            {
                dialog.InitialDirectory = _previousWavDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousWavDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Save picker for one .wav file, opened in directory with fileName pre-filled. It runs no
        /// name checks and uses no remembered folder.
        /// </summary>
        public string ExportWav(string directory, string fileName)
        {
            string filepath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                AddExtension = true,
                Title = UiService.GetValueByKey("ExportWav"),
                Filter = "Wave|*.wav",
                RestoreDirectory = true,
                InitialDirectory = directory,
                FileName = fileName,
            };

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
            }
            return filepath;
        }

        /// <summary>
        /// Folder-picker overload of ExportWav that starts at directory. Returns the chosen folder,
        /// or an empty string when the dialog is not confirmed with OK.
        /// </summary>
        public string ExportWav(string directory)
        {
            string filepath = string.Empty;
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = UiService.GetValueByKey("ExportWav"),
                ShowNewFolderButton = true,
                SelectedPath = directory,
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                filepath = dialog.SelectedPath;
            }
            return filepath;
        }

        /// <summary>
        /// Multi-select .ev1 picker with the FileOk name checks. Returns null on cancel and
        /// remembers the last file's folder in _previousEv1Directory.
        /// </summary>
        public string[] AddEv1(string initialDirectory)
        {
            string[] filepaths = null;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("Add") + " Ev1",
                Filter = $"{Constants.ProgramTitle} Ev1 Files (*.ev1)|*.ev1",
                Multiselect = true,
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv1Directory != string.Empty && Directory.Exists(_previousEv1Directory))
            {
                dialog.InitialDirectory = _previousEv1Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepaths = dialog.FileNames;
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousEv1Directory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Single-file version of AddEv1 with the same title, filter, name checks and remembered
        /// folder. Returns an empty string on cancel.
        /// </summary>
        public string OpenEv1(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("Add") + " Ev1",
                Filter = $"{Constants.ProgramTitle} Ev1 Files (*.ev1)|*.ev1",
                Multiselect = false,
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv1Directory != string.Empty && Directory.Exists(_previousEv1Directory))
            {
                dialog.InitialDirectory = _previousEv1Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEv1Directory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Same as AddEv1 but for .ev2 files, using _previousEv2Directory.
        /// </summary>
        public string[] AddEv2(string initialDirectory)
        {
            string[] filepaths = null;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("Add") + " Ev2",
                Filter = $"{Constants.ProgramTitle} Ev2 Files (*.ev2)|*.ev2",
                Multiselect = true,
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv2Directory != string.Empty && Directory.Exists(_previousEv2Directory))
            {
                dialog.InitialDirectory = _previousEv2Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepaths = dialog.FileNames;
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousEv2Directory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Single-file version of AddEv2. It reads and writes the remembered Ev2 folder and returns
        /// an empty string on cancel.
        /// </summary>
        public string OpenEv2(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("Add") + " Ev2",
                Filter = $"{Constants.ProgramTitle} Ev2 Files (*.ev2)|*.ev2",
                Multiselect = false,
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv2Directory != string.Empty && Directory.Exists(_previousEv2Directory))
            {
                dialog.InitialDirectory = _previousEv2Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEv2Directory = Path.GetDirectoryName(dialog.FileName);
            }

            return filepath;
        }

        /// <summary>
        /// Import picker for one .ev1 file. It shares the remembered Ev1 folder, so an import after
        /// an add or an export opens in the same place.
        /// </summary>
        public string ImportEv1(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("Import"),
                Filter = $"{Constants.ProgramTitle} Ev1 Files (*.ev1)|*.ev1",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv1Directory != string.Empty && Directory.Exists(_previousEv1Directory))
            {
                dialog.InitialDirectory = _previousEv1Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEv1Directory = Path.GetDirectoryName(filepath);
            }
            return filepath;
        }

        /// <summary>
        /// Save picker for .ev1 files that also runs Dialog_FileOk, so the typed name must pass the
        /// subpatch and character checks before the dialog closes.
        /// </summary>
        public string ExportEv1(string initialDirectory)
        {
            string filepath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Title = UiService.GetValueByKey("Export"),
                Filter = $"{Constants.ProgramTitle} Ev1 Files (*.ev1)|*.ev1",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv1Directory != string.Empty && Directory.Exists(_previousEv1Directory))
            {
                dialog.InitialDirectory = _previousEv1Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEv1Directory = Path.GetDirectoryName(filepath);
            }
            return filepath;
        }

        /// <summary>
        /// Import picker for one .ev2 file, sharing the remembered Ev2 folder and the FileOk name
        /// checks with the other Ev2 pickers.
        /// </summary>
        public string ImportEv2(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("Import"),
                Filter = $"{Constants.ProgramTitle} Ev2 Files (*.ev2)|*.ev2",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv2Directory != string.Empty && Directory.Exists(_previousEv2Directory))
            {
                dialog.InitialDirectory = _previousEv2Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEv2Directory = Path.GetDirectoryName(filepath);
            }
            return filepath;
        }

        /// <summary>
        /// Save picker for .ev2 files with the same FileOk checks. The confirmed folder is written
        /// back to _previousEv2Directory.
        /// </summary>
        public string ExportEv2(string initialDirectory)
        {
            string filepath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Title = UiService.GetValueByKey("Export"),
                Filter = $"{Constants.ProgramTitle} Ev2 Files (*.ev2)|*.ev2",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEv2Directory != string.Empty && Directory.Exists(_previousEv2Directory))
            {
                dialog.InitialDirectory = _previousEv2Directory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEv2Directory = Path.GetDirectoryName(filepath);
            }
            return filepath;
        }

        /// <summary>
        /// Single .env picker that starts at initialDirectory without reading the remembered env
        /// folder, but it does update that folder. A later AddEnvFile or OpenEnv therefore opens
        /// where this pick ended.
        /// </summary>
        public string AddSingleEnvFile(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = false,
                Title = UiService.GetValueByKey("AddEnvFile"),
                Filter = $"{Constants.ProgramTitle} Env File|*.env",
                InitialDirectory = initialDirectory
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEnvFileDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Multi-select .env picker with the name checks. Returns null on cancel and stores the
        /// last file's folder in _previousEnvFileDirectory.
        /// </summary>
        public string[] AddEnvFile(string initialDirectory)
        {
            string[] filepaths = null;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = true,
                Title = UiService.GetValueByKey("AddEnvFile"),
                Filter = $"{Constants.ProgramTitle} Env File|*.env",
                InitialDirectory = initialDirectory
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEnvFileDirectory != string.Empty && Directory.Exists(_previousEnvFileDirectory))
            {
                dialog.InitialDirectory = _previousEnvFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepaths = dialog.FileNames;
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousEnvFileDirectory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Single .env picker that reads and writes _previousEnvFileDirectory. Returns an empty
        /// string on cancel.
        /// </summary>
        public string OpenEnv(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = false,
                Title = UiService.GetValueByKey("AddEnvFile"),
                Filter = $"{Constants.ProgramTitle} Env File|*.env",
                InitialDirectory = initialDirectory
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousEnvFileDirectory != string.Empty && Directory.Exists(_previousEnvFileDirectory))
            {
                dialog.InitialDirectory = _previousEnvFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousEnvFileDirectory = Path.GetDirectoryName(dialog.FileName);
            }

            return filepath;
        }

        /// <summary>
        /// Asks for a new env name in the rename window titled New Env. The name field starts with
        /// fileName, or with Env_1 when fileName is empty. Returns the entered name, or an empty
        /// string on cancel.
        /// </summary>
        public string NewAdserEnvFile(string fileName = "")
        {
            RenameViewModel vm = new RenameViewModel();
            if (fileName != "")
            {
                vm.NewName = fileName;
            }
            else
            {
                vm.NewName = "Env_1";
            }
            RenameWindow dialog = new RenameWindow()
            {
                Title = "New Env",
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                fileName = vm.NewName;
            }
            else
            {
                fileName = string.Empty;
            }
            return fileName;
        }

        /// <summary>
        /// Envelope .env picker with its own remembered folder. initialDirectory is applied only
        /// when it is non-empty and exists; after that, the remembered folder wins if it exists.
        /// Multiselect is left at its default of false, so FileNames holds just the one chosen
        /// path. Returns null on cancel.
        /// </summary>
        public string[] AddEnvelope(string initialDirectory)
        {
            string[] filepaths = null;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("AddEnvelope"),
                Filter = $"{Constants.ProgramTitle} Env File|*.env",
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }

            if (_previousEnvelopeFileDirectory != string.Empty && Directory.Exists(_previousEnvelopeFileDirectory))
            {
                dialog.InitialDirectory = _previousEnvelopeFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepaths = dialog.FileNames;
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousEnvelopeFileDirectory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Import picker for .ent5 files. It shares _previousAdsrEnvFileDirectory with the ADSR
        /// export, add and open pickers.
        /// </summary>
        public string ImportAdsrEnv(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("Import"),
                Filter = $"{Constants.ProgramTitle} Envelope Files (*.ent5)|*.ent5",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousAdsrEnvFileDirectory != string.Empty && Directory.Exists(_previousAdsrEnvFileDirectory))
            {
                dialog.InitialDirectory = _previousAdsrEnvFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousAdsrEnvFileDirectory = Path.GetDirectoryName(filepath);
            }
            return filepath;
        }

        /// <summary>
        /// Save picker for .ent5 files with the FileOk name checks. It updates the shared ADSR
        /// folder on confirm.
        /// </summary>
        public string ExportAdsrEnv(string initialDirectory)
        {
            string filepath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Title = UiService.GetValueByKey("Export"),
                Filter = $"{Constants.ProgramTitle} Envelope Files (*.ent5)|*.ent5",
                RestoreDirectory = true,
                InitialDirectory = initialDirectory,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousAdsrEnvFileDirectory != string.Empty && Directory.Exists(_previousAdsrEnvFileDirectory))
            {
                dialog.InitialDirectory = _previousAdsrEnvFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousAdsrEnvFileDirectory = Path.GetDirectoryName(filepath);
            }
            return filepath;
        }

        /// <summary>
        /// Multi-select .ent5 picker. It applies initialDirectory only if it exists, lets the
        /// remembered ADSR folder override that, and returns null on cancel.
        /// </summary>
        public string[] AddAdsrEnv(string initialDirectory)
        {
            string[] filepaths = null;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("AddEnvelope"),
                Filter = $"{Constants.ProgramTitle} Env File|*.ent5",
                Multiselect = true,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }

            if (_previousAdsrEnvFileDirectory != string.Empty && Directory.Exists(_previousAdsrEnvFileDirectory))
            {
                dialog.InitialDirectory = _previousAdsrEnvFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepaths = dialog.FileNames;
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousAdsrEnvFileDirectory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Single .ent5 picker that uses the same folder rules as AddAdsrEnv. Returns an empty
        /// string on cancel.
        /// </summary>
        public string OpenAdsrEnv(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = UiService.GetValueByKey("AddEnvelope"),
                Filter = $"{Constants.ProgramTitle} Env File|*.ent5",
                Multiselect = false,
            };
            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);
            if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }

            if (_previousAdsrEnvFileDirectory != string.Empty && Directory.Exists(_previousAdsrEnvFileDirectory))
            {
                dialog.InitialDirectory = _previousAdsrEnvFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousAdsrEnvFileDirectory = Path.GetDirectoryName(dialog.FileName);

            }

            return filepath;
        }

        /// <summary>
        /// Single instrument picker for .wav files, with the name checks. Like AddSingleEnvFile, it
        /// writes _previousInsFileDirectory but does not read it.
        /// </summary>
        public string AddSingleInsFile(string initialDirectory)
        {
            string filepath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = false,
                Title = UiService.GetValueByKey("AddInstrumentFile"),
                Filter = $"{Constants.ProgramTitle} Instrument File|*.wav",
                InitialDirectory = initialDirectory
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (true == dialog.ShowDialog())
            {
                filepath = dialog.FileName;
                _previousInsFileDirectory = Path.GetDirectoryName(dialog.FileName);
            }
            return filepath;
        }

        /// <summary>
        /// Multi-select instrument picker that starts in the remembered instrument folder when it
        /// exists. Returns null on cancel.
        /// </summary>
        public string[] AddInsFile(string initialDirectory)
        {
            string[] filepaths = null;
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = true,
                Title = UiService.GetValueByKey("AddInstrumentFile"),
                Filter = $"{Constants.ProgramTitle} Instrument File|*.wav",
                InitialDirectory = initialDirectory
            };

            dialog.FileOk += new System.ComponentModel.CancelEventHandler(Dialog_FileOk);

            if (_previousInsFileDirectory != string.Empty && Directory.Exists(_previousInsFileDirectory))
            {
                dialog.InitialDirectory = _previousInsFileDirectory;
            }

            if (true == dialog.ShowDialog())
            {
                filepaths = dialog.FileNames;
                if (dialog.FileNames.Length > 0)
                {
                    string lastFileName = dialog.FileNames[dialog.FileNames.Length - 1];
                    _previousInsFileDirectory = Path.GetDirectoryName(lastFileName);
                }
            }
            return filepaths;
        }

        /// <summary>
        /// Shows the node property window for a WAV-editor node. It converts the node's position
        /// and level into the chosen display units as strings and lets the user edit them. On OK it
        /// returns the view model's node clamped to the sample range and to 0..65534; on cancel it
        /// returns null. node is read directly, so it must not be null.
        /// </summary>
        public INode EditWavEditorAmplitudeNodeProperties(INode node, double sampleRate, long sampleCount, bool canEditAbscissa, bool canEditOrdinate,
            HorizontalScaleUnit hScaleUnit, VerticalScaleUnit vScaleUnit)
        {
            INode amplitudeNode = null;

            AmplitudeNodePropertyViewModel vm = new AmplitudeNodePropertyViewModel()
            {
                HorizontalScaleUnit = hScaleUnit,
                VerticalScaleUnit = vScaleUnit,
                AbscissaCanEdit = canEditAbscissa,
                OrdinateCanEdit = canEditOrdinate,
                SampleRate = sampleRate,
            };

            switch (hScaleUnit)
            {
                case HorizontalScaleUnit.Sample:
                    // In sample units, the position is shown as its index truncated to an integer.
                    vm.Abscissa = ((int)node.Abscissa).ToString();
                    break;
                case HorizontalScaleUnit.Time:
                    double timeValue = WavUtility.SampleIndexToMs((int)node.Abscissa, sampleRate);
                    // Milliseconds are rounded half up for display. 12.4 shows 12, 12.5 shows 13,
                    // and whole values print with no decimal part.
                    if (timeValue % 1 == 0)
                    {
                        vm.Abscissa = ((int)timeValue).ToString();
                    }
                    else
                    {
                        vm.Abscissa = ((int)(timeValue + 0.5)).ToString();
                    }
                    break;
                default:
                    break;
            }

            switch (vScaleUnit)
            {
                case VerticalScaleUnit.dB:
                    // Levels of 1 or below are shown as -96 directly, without calling
                    // SampleValueToDb.
                    if (node.Ordinate <= 1)
                    {
                        vm.Ordinate = "-96";
                    }
                    else
                    {
                        double dbValue = WavUtility.SampleValueToDb(node.Ordinate);
                        // The dB value is truncated toward zero at two decimals rather than
                        // rounded. For example, -6.0206 becomes -602.06, then -602, then -6.02.
                        dbValue = (int)(dbValue * 100) / 100d;
                        vm.Ordinate = dbValue.ToString();
                    }
                    break;
                case VerticalScaleUnit.Percentage:
                    // Percentages use the same half-up rounding as times, so 49.5 shows as 50.
                    double percentage = WavUtility.SampleValueToPercentage(node.Ordinate);
                    if (percentage % 1 == 0)
                    {
                        vm.Ordinate = ((int)percentage).ToString();
                    }
                    else
                    {
                        vm.Ordinate = ((int)(percentage + 0.5)).ToString();
                    }
                    break;
                default:
                    break;
            }

            AmplitudeNodePropertyWindow view = new AmplitudeNodePropertyWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            if (true == view.ShowDialog())
            {
                amplitudeNode = vm.AmplitudeNode;
                if (amplitudeNode != null)
                {
                    // The edited position is clamped into 0..sampleCount-1. With 1000 samples,
                    // 1500 becomes 999 and -3 becomes 0.
                    if (amplitudeNode.Abscissa < 0)
                    {
                        amplitudeNode.Abscissa = 0;
                    }
                    else if (amplitudeNode.Abscissa >= sampleCount)
                    {
                        amplitudeNode.Abscissa = sampleCount - 1;
                    }

                    // The level is clamped to 0..65534 here. The synthesize-editor variant uses
                    // 32767 as its upper bound instead.
                    if (amplitudeNode.Ordinate < 0)
                    {
                        amplitudeNode.Ordinate = 0;
                    }
                    else if (amplitudeNode.Ordinate > 65534)
                    {
                        amplitudeNode.Ordinate = 65534;
                    }
                }
            }
            return amplitudeNode;
        }

        /// <summary>
        /// Opens the env node window titled Add Node, seeded with the node's values and the
        /// ordinate maximum. On OK it returns a new LineNode built from the edited values, with no
        /// clamping in this method. A null node or a cancelled window gives null, and the passed
        /// node is only read.
        /// </summary>
        public INode EditEnvNodeProperties(INode node, double ordinateMaximum)
        {
            INode amplitudeNode = null;

            if (node != null)
            {
                EnvNodePropertiesViewModel vm = new EnvNodePropertiesViewModel()
                {
                    Abscissa = node.Abscissa,
                    Ordinate = node.Ordinate,
                    OrdinateMaximum = ordinateMaximum,
                };

                EnvNodePropertiesWindow view = new EnvNodePropertiesWindow()
                {
                    Title = "Add Node",
                    DataContext = vm
                };
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    view.Owner = Application.Current.MainWindow;
                }
                if (true == view.ShowDialog())
                {
                    amplitudeNode = new LineNode()
                    {
                        Abscissa = vm.Abscissa,
                        Ordinate = vm.Ordinate
                    };
                }
            }
            return amplitudeNode;
        }

        /// <summary>
        /// Edits a whole node list in AmplitudeNodeListWindow. The view model receives this service
        /// instance, the nodes and the sample metadata, and Initialize runs only after those are
        /// assigned. The edited list is returned on OK, null otherwise.
        /// </summary>
        public List<INode> EditAmplitudeNodeList(List<INode> nodes, double sampleRate, int sampleCount, double ordinateMaximum)
        {
            List<INode> editNodes = null;

            AmplitudeNodeListViewModel vm = new AmplitudeNodeListViewModel()
            {
                DialogService = this,
                Nodes = nodes,
                SampleRate = sampleRate,
                SampleCount = sampleCount,
                OrdinateMaximum = ordinateMaximum,
            };
            vm.Initialize();

            AmplitudeNodeListWindow view = new AmplitudeNodeListWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            if (true == view.ShowDialog())
            {
                editNodes = vm.EditNodes;
            }
            return editNodes;
        }

        /// <summary>
        /// Uses the same unit conversion, dialog and position clamping as
        /// EditWavEditorAmplitudeNodeProperties. The difference is that the level is capped at
        /// 32767 instead of 65534.
        /// </summary>
        public INode EditSynthesizeEditorAmplitudeNodeProperties(INode node, double sampleRate, long sampleCount, bool canEditAbscissa, bool canEditOrdinate,
            HorizontalScaleUnit hScaleUnit, VerticalScaleUnit vScaleUnit)
        {
            INode amplitudeNode = null;

            AmplitudeNodePropertyViewModel vm = new AmplitudeNodePropertyViewModel()
            {
                HorizontalScaleUnit = hScaleUnit,
                VerticalScaleUnit = vScaleUnit,
                AbscissaCanEdit = canEditAbscissa,
                OrdinateCanEdit = canEditOrdinate,
                SampleRate = sampleRate,
            };

            switch (hScaleUnit)
            {
                case HorizontalScaleUnit.Sample:
                    vm.Abscissa = ((int)node.Abscissa).ToString();
                    break;
                case HorizontalScaleUnit.Time:
                    double timeValue = WavUtility.SampleIndexToMs((int)node.Abscissa, sampleRate);
                    if (timeValue % 1 == 0)
                    {
                        vm.Abscissa = ((int)timeValue).ToString();
                    }
                    else
                    {
                        vm.Abscissa = ((int)(timeValue + 0.5)).ToString();
                    }
                    break;
                default:
                    break;
            }

            switch (vScaleUnit)
            {
                case VerticalScaleUnit.dB:
                    if (node.Ordinate <= 1)
                    {
                        vm.Ordinate = "-96";
                    }
                    else
                    {
                        double dbValue = WavUtility.SampleValueToDb(node.Ordinate);
                        dbValue = (int)(dbValue * 100) / 100d;
                        vm.Ordinate = dbValue.ToString();
                    }
                    break;
                case VerticalScaleUnit.Percentage:
                    double percentage = WavUtility.SampleValueToPercentage(node.Ordinate);
                    if (percentage % 1 == 0)
                    {
                        vm.Ordinate = ((int)percentage).ToString();
                    }
                    else
                    {
                        vm.Ordinate = ((int)(percentage + 0.5)).ToString();
                    }
                    break;
                default:
                    break;
            }

            AmplitudeNodePropertyWindow view = new AmplitudeNodePropertyWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            if (true == view.ShowDialog())
            {
                amplitudeNode = vm.AmplitudeNode;
                if (amplitudeNode != null)
                {
                    if (amplitudeNode.Abscissa < 0)
                    {
                        amplitudeNode.Abscissa = 0;
                    }
                    else if (amplitudeNode.Abscissa >= sampleCount)
                    {
                        amplitudeNode.Abscissa = sampleCount - 1;
                    }

                    // Level bounds for this editor are 0..32767, so an entered 40000 is stored as
                    // 32767 and a negative value as 0.
                    if (amplitudeNode.Ordinate < 0)
                    {
                        amplitudeNode.Ordinate = 0;
                    }
                    else if (amplitudeNode.Ordinate > 32767)
                    {
                        amplitudeNode.Ordinate = 32767;
                    }
                }
            }
            return amplitudeNode;
        }

        /// <summary>
        /// Opens the settings window that matches the runtime type of setting and pre-fills it. On
        /// OK it returns a newly built setting object, and the passed setting is only read. Returns
        /// null for a null setting, a type not handled below, or a cancelled window.
        /// </summary>
        public IDemoSetting EditCurrentDemoSetting(IDemoSetting setting, bool isEngineerMode, QMidiProject project = null)
        {
            IDemoSetting demoSetting = null;
            if (setting != null)
            {
                if (setting is Ny5PlusDemoSetting)
                {
                    Ny5PlusDemoSetting originalSetting5 = setting as Ny5PlusDemoSetting;
                    // DecayTime is cast to int for the window, and the edited value is written
                    // back as the view model holds it.
                    Ny5dDemoSettingViewModel vm = new Ny5dDemoSettingViewModel()
                    {
                        DynamicAllocation = originalSetting5.DynamicAllocation,
                        InitialVolume = originalSetting5.Volume,
                        VoiceOutput = originalSetting5.VoiceOutput,
                        PwmCurrent = originalSetting5.PwmCurrent,
                        SystemClock = originalSetting5.SystemClock,
                        NoiseFilter = originalSetting5.NoiseFilter,
                        IsEngineerMode = isEngineerMode,
                        Encryption = originalSetting5.Encryption,
                        LinearVelocity = originalSetting5.LinearVelocity,
                        TimeInterval = originalSetting5.TimeInterval,
                        TimeBase = originalSetting5.TimeBase,
                        DecayTime = (int)originalSetting5.DecayTime,
                    };
                    vm.EnableShiftPitch = originalSetting5.EnableShiftPitch;
                    vm.ShiftSemitone = originalSetting5.ShiftSemitone;

                    Ny5dConvertSettingsWindow view = new Ny5dConvertSettingsWindow()
                    {
                        DataContext = vm
                    };
                    if (Application.Current != null && Application.Current.MainWindow != null)
                    {
                        view.Owner = Application.Current.MainWindow;
                    }
                    if (true == view.ShowDialog())
                    {
                        // Type and ToneSubpatchMaximum are copied from originalSetting5, so the
                        // values chosen when NewProject2 created the project survive this edit.
                        demoSetting = new Ny5PlusDemoSetting()
                        {
                            DynamicAllocation = vm.DynamicAllocation,
                            Volume = vm.InitialVolume,
                            VoiceOutput = vm.VoiceOutput,
                            PwmCurrent = vm.PwmCurrent,
                            SystemClock = vm.SystemClock,
                            NoiseFilter = vm.NoiseFilter,
                            EnableShiftPitch = vm.EnableShiftPitch,
                            ShiftSemitone = vm.ShiftSemitone,
                            // property not shown in same window
                            Type = originalSetting5.Type,
                            ToneSubpatchMaximum = originalSetting5.ToneSubpatchMaximum,
                            Encryption = vm.Encryption,
                            DecayTime = vm.DecayTime,
                            TimeBase = vm.TimeBase,
                            LinearVelocity = vm.LinearVelocity,
                            TimeInterval = vm.TimeInterval,
                        };
                    }
                }
                else if (setting is Ny6DemoSetting)
                {
                    Ny6DemoSetting originalSetting6 = setting as Ny6DemoSetting;
                    // NY6 uses ConvertSettingsWindow2 and copies the same core fields in both
                    // directions as NY5Plus, but without the pitch-shift fields.
                    Ny6DemoSettingViewModel vm = new Ny6DemoSettingViewModel()
                    {
                        DynamicAllocation = originalSetting6.DynamicAllocation,
                        InitialVolume = originalSetting6.Volume,
                        NoiseFilter = originalSetting6.NoiseFilter,
                        PwmCurrent = originalSetting6.PwmCurrent,
                        SystemClock = originalSetting6.SystemClock,
                        VoiceOutput = originalSetting6.VoiceOutput,
                        IsEngineerMode = isEngineerMode,
                        Encryption = originalSetting6.Encryption,
                        LinearVelocity = originalSetting6.LinearVelocity,
                        TimeInterval = originalSetting6.TimeInterval,
                        TimeBase = originalSetting6.TimeBase,
                        DecayTime = (int)originalSetting6.DecayTime,
                    };

                    ConvertSettingsWindow2 view = new ConvertSettingsWindow2()
                    {
                        DataContext = vm
                    };
                    if (Application.Current != null && Application.Current.MainWindow != null)
                    {
                        view.Owner = Application.Current.MainWindow;
                    }
                    if (true == view.ShowDialog())
                    {
                        demoSetting = new Ny6DemoSetting()
                        {
                            DynamicAllocation = vm.DynamicAllocation,
                            Volume = vm.InitialVolume,
                            NoiseFilter = vm.NoiseFilter,
                            PwmCurrent = vm.PwmCurrent,
                            SystemClock = vm.SystemClock,
                            VoiceOutput = vm.VoiceOutput,
                            Encryption = vm.Encryption,
                            LinearVelocity = vm.LinearVelocity,
                            TimeInterval = vm.TimeInterval,
                            TimeBase = vm.TimeBase,
                            DecayTime = vm.DecayTime,
                        };
                    }
                }
                else if (setting is Ny7aDemoSetting || setting is Ny7bcDemoSetting)
                {
                    // NY7a and NY7bc share one view model and one window, and CurrentChip tells
                    // the window which variant it holds. After OK, the type of the returned
                    // setting follows vm.CurrentChip, not the type that was passed in.
                    Ny7DemoSettingViewModel vm = null;
                    if (setting is Ny7aDemoSetting)
                    {
                        Ny7aDemoSetting originalSetting7 = setting as Ny7aDemoSetting;
                        VoiceOutputModeEnum voiceOutput = VoiceOutputModeEnum.AutoDetect;
                        // For NY7a, stored DAC and PWM map to the same display modes. Any other
                        // stored value is shown as AutoDetect.
                        if (originalSetting7.VoiceOutput == Ny7aVoiceOutput.DAC)
                        {
                            voiceOutput = VoiceOutputModeEnum.DAC;
                        }
                        else if (originalSetting7.VoiceOutput == Ny7aVoiceOutput.PWM)
                        {
                            voiceOutput = VoiceOutputModeEnum.PWM;
                        }

                        vm = new Ny7DemoSettingViewModel()
                        {
                            CurrentChip = ChipSeriesEnum.NY7A,
                            DynamicAllocation = originalSetting7.DynamicAllocation,
                            NoiseFilter = originalSetting7.NoiseFilter,
                            PwmCurrent = originalSetting7.PwmCurrent,
                            SystemClock = originalSetting7.SystemClock,
                            InitialVolume = originalSetting7.Volume,
                            VoiceOutputMode = voiceOutput,
                            Encryption = originalSetting7.Encryption,
                            CrossFade = originalSetting7.CrossFade,
                            LinearVelocity = originalSetting7.LinearVelocity,
                            TimeInterval = originalSetting7.TimeInterval,
                            TimeBase = originalSetting7.TimeBase,
                            DecayTime = (int)originalSetting7.DecayTime,
                        };
                    }
                    else
                    {
                        Ny7bcDemoSetting originalSetting7 = setting as Ny7bcDemoSetting;
                        // The stored gain index becomes a percentage for display: 0 gives 50, 1
                        // gives 66, 2 gives 83 and 3 gives 100. Any other stored value also shows
                        // 100.
                        double pushPullGain = 100;
                        if (originalSetting7.PushPullGain == 0)
                        {
                            pushPullGain = 50;
                        }
                        else if (originalSetting7.PushPullGain == 1)
                        {
                            pushPullGain = 66;
                        }
                        else if (originalSetting7.PushPullGain == 2)
                        {
                            pushPullGain = 83;
                        }
                        else if (originalSetting7.PushPullGain == 3)
                        {
                            pushPullGain = 100;
                        }

                        // NY7bc offers only DAC and PushPull here. Any stored value other than DAC
                        // is shown as PushPull.
                        VoiceOutputModeEnum voiceOutput = VoiceOutputModeEnum.PushPull;
                        if (originalSetting7.VoiceOutput == Ny7bcVoiceOutput.DAC)
                        {
                            voiceOutput = VoiceOutputModeEnum.DAC;
                        }

                        vm = new Ny7DemoSettingViewModel()
                        {
                            CurrentChip = ChipSeriesEnum.NY7B_C,
                            DynamicAllocation = originalSetting7.DynamicAllocation,
                            NoiseFilter = originalSetting7.NoiseFilter,
                            SystemClock = originalSetting7.SystemClock,
                            InitialVolume = originalSetting7.Volume,
                            PushPullGain = pushPullGain,
                            VoiceOutputMode = voiceOutput,
                            Encryption = originalSetting7.Encryption,
                            CrossFade = originalSetting7.CrossFade,
                            LinearVelocity = originalSetting7.LinearVelocity,
                            TimeInterval = originalSetting7.TimeInterval,
                            TimeBase = originalSetting7.TimeBase,
                            DecayTime = (int)originalSetting7.DecayTime,
                        };
                    }
                    // Engineer mode is applied after both branches, so either variant receives it.
                    vm.IsEngineerMode = isEngineerMode;

                    ConvertSettingsWindow3 view = new ConvertSettingsWindow3()
                    {
                        DataContext = vm
                    };
                    if (Application.Current != null && Application.Current.MainWindow != null)
                    {
                        view.Owner = Application.Current.MainWindow;
                    }
                    if (true == view.ShowDialog())
                    {
                        // A chip value other than NY7A or NY7B_C leaves the result null even after
                        // OK.
                        if (vm.CurrentChip == ChipSeriesEnum.NY7A)
                        {
                            Ny7aVoiceOutput voiceOutput = Ny7aVoiceOutput.AutoDetect;
                            if (vm.VoiceOutputMode == VoiceOutputModeEnum.DAC)
                            {
                                voiceOutput = Ny7aVoiceOutput.DAC;
                            }
                            else if (vm.VoiceOutputMode == VoiceOutputModeEnum.PWM)
                            {
                                voiceOutput = Ny7aVoiceOutput.PWM;
                            }
                            demoSetting = new Ny7aDemoSetting()
                            {
                                DynamicAllocation = vm.DynamicAllocation,
                                NoiseFilter = vm.NoiseFilter,
                                PwmCurrent = vm.PwmCurrent,
                                SystemClock = vm.SystemClock,
                                Volume = vm.InitialVolume,
                                VoiceOutput = voiceOutput,
                                Encryption = vm.Encryption,
                                CrossFade = vm.CrossFade,
                                LinearVelocity = vm.LinearVelocity,
                                TimeInterval = vm.TimeInterval,
                                TimeBase = vm.TimeBase,
                                DecayTime = vm.DecayTime,
                            };
                        }
                        else if (vm.CurrentChip == ChipSeriesEnum.NY7B_C)
                        {
                            Ny7bcVoiceOutput voiceOutput = Ny7bcVoiceOutput.PushPull;
                            if (vm.VoiceOutputMode == VoiceOutputModeEnum.DAC)
                            {
                                voiceOutput = Ny7bcVoiceOutput.DAC;
                            }
                            // The percentage is turned back into an index, reversing the load
                            // mapping: 50, 66, 83 and 100 give 0, 1, 2 and 3, and any other value
                            // gives 3. A stored 2 therefore goes out as 83 and comes back as 2.
                            int pushPullGain = 3;
                            if (vm.PushPullGain == 50)
                            {
                                pushPullGain = 0;
                            }
                            else if (vm.PushPullGain == 66)
                            {
                                pushPullGain = 1;
                            }
                            else if (vm.PushPullGain == 83)
                            {
                                pushPullGain = 2;
                            }
                            else if (vm.PushPullGain == 100)
                            {
                                pushPullGain = 3;
                            }
                            demoSetting = new Ny7bcDemoSetting()
                            {
                                DynamicAllocation = vm.DynamicAllocation,
                                NoiseFilter = vm.NoiseFilter,
                                SystemClock = vm.SystemClock,
                                Volume = vm.InitialVolume,
                                VoiceOutput = voiceOutput,
                                PushPullGain = pushPullGain,
                                Encryption = vm.Encryption,
                                CrossFade = vm.CrossFade,
                                LinearVelocity = vm.LinearVelocity,
                                TimeInterval = vm.TimeInterval,
                                TimeBase = vm.TimeBase,
                                DecayTime = vm.DecayTime,
                            };
                        }
                    }
                }
                else if (setting is Nx1DemoSetting)
                {
                    Nx1DemoSetting originalSettingNx1 = setting as Nx1DemoSetting;
                    NxpDemoSettingViewModel2 vm = new NxpDemoSettingViewModel2();
                    // The NX1 view model is filled through Initialize with the original setting
                    // and the engineer flag, then the project, which may be null, is attached.
                    vm.Initialize(originalSettingNx1, isEngineerMode);
                    vm.Project = project;

                    Nx1ConvertSettingsWindow3 view = new Nx1ConvertSettingsWindow3()
                    {
                        DataContext = vm
                    };
                    if (Application.Current != null && Application.Current.MainWindow != null)
                    {
                        view.Owner = Application.Current.MainWindow;
                    }
                    if (true == view.ShowDialog())
                    {
                        demoSetting = new Nx1DemoSetting()
                        {
                            Nx1IcBody = vm.Nx1IcBody,
                            HighClockFrequency = vm.HighClockFrequency,
                            ChannelCount = vm.ChannelCount,
                            SampleRate = vm.SampleRate,
                            VoiceOutput = vm.VoiceOutput,
                            PushPullGain = Convert.ToInt32(vm.PushPullGain),
                            Volume = vm.InitialVolume,
                            NoiseFilter = vm.NoiseFilter,
                            EnableShiftPitch = vm.EnableShiftPitch,
                            ShiftSemitone = vm.ShiftSemitone,
                            EnableCpuLoadingAnalysis = vm.EnableCpuLoadingAnalysis,
                            DataStorage = vm.DataStorage,
                            SpiAccessMode = vm.SpiAccessMode,
                            ConvertAllTimbres = vm.ConvertAllTimbres,
                            Interpolation = vm.Interpolation,
                        };
                        // The initializer has already set HighClockFrequency and VoiceOutput from
                        // the general properties, and NX1OTP keeps those. Other bodies replace
                        // VoiceOutput and set PwmCurrent and SpeakerImpedance from the
                        // NX1F-specific properties. The high clock is replaced only for the listed
                        // NX13F and NX11F bodies; any other non-OTP body keeps the general value.
                        if (vm.Nx1IcBody == Nx1IcBody.NX1OTP)
                        {
                            ((Nx1DemoSetting)demoSetting).HighClockFrequency = vm.HighClockFrequency;
                            ((Nx1DemoSetting)demoSetting).VoiceOutput = vm.VoiceOutput;
                        }
                        else
                        {
                            if (vm.Nx1IcBody == Nx1IcBody.NX13FM54A || vm.Nx1IcBody == Nx1IcBody.NX13FS51A)
                            {
                                ((Nx1DemoSetting)demoSetting).HighClockFrequency = vm.HighClockFrequencyNx1213F;
                            }
                            else if (vm.Nx1IcBody == Nx1IcBody.NX11FS21A || vm.Nx1IcBody == Nx1IcBody.NX11FS22B || vm.Nx1IcBody == Nx1IcBody.NX11FS23A)
                            {
                                ((Nx1DemoSetting)demoSetting).HighClockFrequency = vm.HighClockFrequencyNx11F;
                            }
                            ((Nx1DemoSetting)demoSetting).VoiceOutput = vm.VoiceOutputNx1F;
                            ((Nx1DemoSetting)demoSetting).PwmCurrent = vm.PwmCurrentNx1F;
                            ((Nx1DemoSetting)demoSetting).SpeakerImpedance = vm.SpeakerImpedance;

                        }
                        // CpuLoadingChannelCount is 0 whenever the channel option is disabled,
                        // whatever vm.CpuLoadingChannel holds.
                        if (vm.CpuLoadingChannelIsEnabled)
                        {
                            ((Nx1DemoSetting)demoSetting).CpuLoadingChannelCount = vm.CpuLoadingChannel;
                        }
                        else
                        {
                            ((Nx1DemoSetting)demoSetting).CpuLoadingChannelCount = 0;
                        }
                    }
                }
                else if (setting is Ny8LDemoSetting)
                {
                    Ny8LDemoSetting originalSetting8L = setting as Ny8LDemoSetting;
                    // NY8L edits only the oscillator and two tone patch points. These map to Tone1
                    // and Tone2 on the new setting.
                    Ny8LDemoSettingViewModel vm = new Ny8LDemoSettingViewModel()
                    {
                        Oscillator = originalSetting8L.Oscillator,
                        Tone1PatchPoint = originalSetting8L.Tone1,
                        Tone2PatchPoint = originalSetting8L.Tone2,
                    };
                    ConvertSettingsWindow5 view = new ConvertSettingsWindow5()
                    {
                        DataContext = vm
                    };
                    if (Application.Current != null && Application.Current.MainWindow != null)
                    {
                        view.Owner = Application.Current.MainWindow;
                    }
                    if (true == view.ShowDialog())
                    {
                        demoSetting = new Ny8LDemoSetting()
                        {
                            Oscillator = vm.Oscillator,
                            Tone1 = vm.Tone1PatchPoint,
                            Tone2 = vm.Tone2PatchPoint,
                        };                        
                    }                    
                }
            }
            return demoSetting;
        }

        /// <summary>
        /// Passes the nested per-name, per-channel flag dictionary and the two channel limits to
        /// the channel-setting window. The limits are set before Initialize reads the dictionary.
        /// Returns the view model's dictionary on OK, null otherwise.
        /// </summary>
        public Dictionary<string, Dictionary<int, bool>> EditConvertMidiSettings(Dictionary<string, Dictionary<int, bool>> midDic, int gmChannelMaxCount, int percChannelMaxCount)
        {
            Dictionary<string, Dictionary<int, bool>> convertMidiDic = null;

            ConvertMidChannelSettingViewModel vm = new ConvertMidChannelSettingViewModel()
            {
                GmChannelMaxCount = gmChannelMaxCount,
                PercChannelMaxCount = percChannelMaxCount,
            };
            vm.Initialize(midDic);

            ConvertMidChannelSettingWindow view = new ConvertMidChannelSettingWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            if (true == view.ShowDialog())
            {
                convertMidiDic = vm.ConvertMidiDic;
            }

            return convertMidiDic;
        }

        public List<MidiCpuLoadingEstimation> EditMidiCpuLoadingEstimations(List<MidiCpuLoadingEstimation> estimations)
        {
            List<MidiCpuLoadingEstimation> editEstimations = null;

            // A null or empty estimation list returns null without showing a window.
            if(estimations== null || estimations.Count<=0)
            {
                return editEstimations;
            }

            MidiEstimateCpuLoadingConditionViewModel vm = new MidiEstimateCpuLoadingConditionViewModel();
            vm.Initialize(estimations);

            MidiEstimateCpuLoadingConditionWindow view = new MidiEstimateCpuLoadingConditionWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            if (true == view.ShowDialog())
            {
                editEstimations = vm.EditEstimations;
            }

            return editEstimations;
        }

        /// <summary>
        /// Display-only window that shows CPU loading for the given MIDI files and pitch shift,
        /// optionally with one file preselected. It returns nothing, and only once the window has
        /// closed.
        /// </summary>
        public void ShowMidiCpuLoading(List<MidFile> midFiles, int pitchShift, MidFile selectMidFile = null)
        {
            CpuLoadingViewModel vm = new CpuLoadingViewModel();
            vm.Initialize(midFiles, pitchShift, selectMidFile);

            CpuLoadingWindow view = new CpuLoadingWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            view.ShowDialog();
        }

        /// <summary>
        /// Lets the user map encode algorithms from the source series onto the target series.
        /// Returns the view model's mapping on OK, null on cancel.
        /// </summary>
        public Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> EditEncodeAlgorithmMapping(List<IcSeries> source, IcSeries target)
        {
            Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> mappingEncodeAlgorithms = null;

            EncodeAlgorithmMappingViewModel vm = new EncodeAlgorithmMappingViewModel();
            vm.Initialize(source, target);

            EncodeAlgorithmMappingWindow view = new EncodeAlgorithmMappingWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            if (true == view.ShowDialog())
            {
                mappingEncodeAlgorithms = vm.MappingEncodeAlgorithms;
            }

            return mappingEncodeAlgorithms;
        }

        /// <summary>
        /// Overload that also passes the current series to Initialize. Everything else matches the
        /// two-series version.
        /// </summary>
        public Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> EditEncodeAlgorithmMapping(List<IcSeries> source, IcSeries target, IcSeries current)
        {
            Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> mappingEncodeAlgorithms = null;

            EncodeAlgorithmMappingViewModel vm = new EncodeAlgorithmMappingViewModel();
            vm.Initialize(source, target, current);

            EncodeAlgorithmMappingWindow view = new EncodeAlgorithmMappingWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                view.Owner = Application.Current.MainWindow;
            }
            if (true == view.ShowDialog())
            {
                mappingEncodeAlgorithms = vm.MappingEncodeAlgorithms;
            }

            return mappingEncodeAlgorithms;
        }

        /// <summary>
        /// Folder picker that starts at exportFolder. Returns the chosen folder, or an empty string
        /// when the dialog is not confirmed with OK.
        /// </summary>
        public string EditExportSetting(string exportFolder)
        {
            string directory = string.Empty;

            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = UiService.GetValueByKey("ExportFolder"),
                ShowNewFolderButton = true,
                SelectedPath = exportFolder,
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                directory = dialog.SelectedPath;
            }

            return directory;
        }

        /// <summary>
        /// Uses the owner overload of MessageBox.Show when a main window exists, otherwise the
        /// ownerless one. The box's result is passed straight back.
        /// </summary>
        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            MessageBoxResult result;
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                result = MessageBox.Show(Application.Current.MainWindow, text, caption, button, icon);
            }
            else
            {
                result = MessageBox.Show(text, caption, button, icon);
            }
            return result;
        }

        /// <summary>
        /// Shows the custom yes/no box. After the window closes it reads vm.ApplyAll into applyAll
        /// and returns vm.Result, whatever ShowDialog returned. Closing the window by other means
        /// therefore yields whatever Result the view model holds.
        /// </summary>
        public MessageBoxResult ShowYesNoMessageBox(string text, string caption, ref bool applyAll)
        {
            MessageBoxResult result;

            CustomMessageBoxViewModel vm = new CustomMessageBoxViewModel()
            {
                Title = caption,
                Message = text
            };
            CustomMessageBox dialog = new CustomMessageBox()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            dialog.ShowDialog();
            applyAll = vm.ApplyAll;
            result = vm.Result;

            return result;
        }

        /// <summary>
        /// Three-button version of ShowYesNoMessageBox, using CustomMessageBox2. It also always
        /// copies ApplyAll and Result out after the window closes.
        /// </summary>
        public MessageBoxResult ShowYesNoCancelMessageBox(string text, string caption, ref bool applyAll)
        {
            MessageBoxResult result;
            CustomMessageBox2ViewModel vm = new CustomMessageBox2ViewModel()
            {
                Title = caption,
                Message = text
            };
            CustomMessageBox2 dialog = new CustomMessageBox2()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            dialog.ShowDialog();
            applyAll = vm.ApplyAll;
            result = vm.Result;

            return result;
        }

        /// <summary>
        /// Creates a fresh progress window at 0 percent, stores it in _processWindow and shows it
        /// modally. This call does not return until that window closes, for example through
        /// CloseProcessWindow.
        /// </summary>
        public void ShowProcessWindow(object owner, double value)
        {
            ProcessWindowViewModel vm = new ProcessWindowViewModel()
            {
                ProcessWindowTitle = "Q-MIDI",
                Percentage = 0,
            };
            // A cancel press in the view model is forwarded through Vm_CancelProcess to
            // ProcessCancelled.
            vm.CancelProcess += Vm_CancelProcess;
            _processWindow = new ProcessWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                _processWindow.Owner = Application.Current.MainWindow;
            }
            _processWindow.ShowDialog();
        }

        /// <summary>
        /// Re-raises the view model's cancel as this service's ProcessCancelled, with the service
        /// as sender and the original event args. Nothing happens when no one is subscribed.
        /// </summary>
        private void Vm_CancelProcess(object sender, EventArgs e)
        {
            ProcessCancelled?.Invoke(this, e);
        }

        /// <summary>
        /// Copies eventArgs.Value into the percentage of the window stored by ShowProcessWindow.
        /// Before any window exists, the call does nothing.
        /// </summary>
        public void SetProcessWindowValue(object sender, ProcessEventArgs eventArgs)
        {
            if (_processWindow != null && _processWindow.DataContext != null)
            {
                ProcessWindowViewModel vm = _processWindow.DataContext as ProcessWindowViewModel;
                vm.Percentage = eventArgs.Value;
            }
        }

        /// <summary>
        /// Closes the stored window, which ends the modal ShowDialog inside ShowProcessWindow.
        /// Before any window exists, the call does nothing.
        /// </summary>
        public void CloseProcessWindow()
        {
            if (_processWindow != null)
            {
                _processWindow.Close();
            }
        }

        /// <summary>
        /// Shows the password window owned by the given window. On OK it returns a dictionary with
        /// an IsAgentsMode and/or IsEngineerMode entry set to true for each mode the view model
        /// reports. An OK with neither mode gives an empty dictionary, and cancel gives null.
        /// </summary>
        public Dictionary<string, bool> EnterEngineerMode(Window owner)
        {
            PasswordWindowViewModel vm = new PasswordWindowViewModel();
            PasswordWindow dialog = new PasswordWindow();
            dialog.Owner = owner;
            dialog.DataContext = vm;

            Dictionary<string, bool> result = null;

            if (true == dialog.ShowDialog())
            {
                result = new Dictionary<string, bool>();
                if (vm.IsAgentsMode == true)
                {
                    result.Add("IsAgentsMode", vm.IsAgentsMode);
                }
                if (vm.IsEngineerMode == true)
                {
                    result.Add("IsEngineerMode", vm.IsEngineerMode);
                }
            }

            return result;
        }

        public MessageBoxResult ShowIdbUpgradeMessage(string fileNames)
        {
            // The message is formatted with two arguments: first the file names, then the program
            // title.
            string[] args = new string[]
            {
                fileNames,
                Constants.ProgramTitle,
            };

            // Shown with only an OK button and an information icon. The box's result is returned
            // unchanged.
            var result = MessageBox.Show(MessageService.GetMessage((int)GeneralMessageCode.YouHaveOpenedAnOldVersionOfIdbFiles, args), Constants.ProgramTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return result;
        }

        /// <summary>
        /// Copies frequency, depth, delay and the enabled flag into the window and returns a new
        /// VibratoSettings on OK, null on cancel. settings is read immediately, so it must not be
        /// null.
        /// </summary>
        public VibratoSettings EditVibratoSettings(VibratoSettings settings)
        {
            VibratoSettings vibrato = null;

            VibratoSettingsWindowViewModel vm = new VibratoSettingsWindowViewModel()
            {
                Frequency = settings.Frequency,
                Depth = settings.Depth,
                Delay = settings.Delay,
                EnableVibrato = settings.IsEnabled,
            };

            VibratoSettingsWindow dialog = new VibratoSettingsWindow()
            {
                DataContext = vm
            };
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                vibrato = new VibratoSettings()
                {
                    Frequency = vm.Frequency,
                    Depth = vm.Depth,
                    Delay = vm.Delay,
                    IsEnabled = vm.EnableVibrato
                };
            }
            return vibrato;
        }

        /// <summary>
        /// Asks how to handle a timbre clash during an IDB merge and writes the answer back into
        /// eventArgs instead of returning it. The name shown comes from the replacing instrument if
        /// set, otherwise from the replacing percussion, otherwise it stays empty. On cancel,
        /// eventArgs keeps its incoming Replace and ApplyAll values.
        /// </summary>
        public void ShowMergeIdbWindow(MergeIdbEventArgs eventArgs)
        {
            string timbreName = string.Empty;
            if (eventArgs.ReplaceInstrument != null)
            {
                timbreName = eventArgs.ReplaceInstrument.Name;
            }
            else if (eventArgs.ReplacePercussion != null)
            {
                timbreName = eventArgs.ReplacePercussion.Name;
            }

            MergeIdbWindowViewModel vm = new MergeIdbWindowViewModel()
            {
                ApplyAll = eventArgs.ApplyAll,
                Replace = eventArgs.Replace,
                TimbreName = timbreName,
            };

            MergeIdbWindow dialog = new MergeIdbWindow()
            {
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                eventArgs.Replace = vm.Replace;
                eventArgs.ApplyAll = vm.ApplyAll;
            }
        }

        /// <summary>
        /// Opens the marker editor at the given measure, beat and tick and returns a new MidMarker
        /// built from the edited values, or null on cancel. For NY8L, multiple marker types are
        /// enabled. Marker type, track and text are assigned after the window has been created with
        /// the view model as its DataContext.
        /// </summary>
        public MidMarker InsertMidiMarker(string text, int measure, int beat, int tick,
            IcSeries icSeries, MarkerType type, int track, NormalMidiFile midiFile = null)
        {
            MidMarker midMarker = null;

            EditMidiMarkerViewModel vm = new EditMidiMarkerViewModel()
            {
                Measure = measure,
                Beat = beat,
                Tick = tick,
                IcSeries = icSeries,
                MidiFile = midiFile
            };
            if (icSeries == IcSeries.NY8L)
            {
                vm.SupportMultiMarkerType = true;
            }
            EditMidiMarkerWindow dialog = new EditMidiMarkerWindow()
            {
                DataContext = vm
            };
            vm.MarkerType = type;
            vm.Track = track;
            vm.Marker = text;
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                // This overload passes no colour in, so the marker's Color is whatever the view
                // model holds when the window closes.
                midMarker = new MidMarker()
                {
                    Text = vm.Marker,
                    Measure = vm.Measure,
                    Beat = vm.Beat,
                    Tick = vm.Tick,
                    Color = vm.MarkerColor,
                    MarkerType = vm.MarkerType,
                    Track = vm.Track,
                };
            }
            return midMarker;
        }

        /// <summary>
        /// Same as InsertMidiMarker, but it also seeds the view model with the existing marker's
        /// colour.
        /// </summary>
        public MidMarker EditMidiMarker(string text, int measure, int beat, int tick, System.Windows.Media.Color color,
            IcSeries icSeries, MarkerType type, int track, NormalMidiFile midiFile = null)
        {
            MidMarker midMarker = null;
            EditMidiMarkerViewModel vm = new EditMidiMarkerViewModel()
            {
                Measure = measure,
                Beat = beat,
                Tick = tick,
                MarkerColor = color,
                IcSeries = icSeries,
                MidiFile = midiFile
            };
            if (icSeries == IcSeries.NY8L)
            {
                vm.SupportMultiMarkerType = true;
            }
            EditMidiMarkerWindow dialog = new EditMidiMarkerWindow()
            {
                DataContext = vm
            };
            vm.MarkerType = type;
            vm.Track = track;
            vm.Marker = text;
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                midMarker = new MidMarker()
                {
                    Text = vm.Marker,
                    Measure = vm.Measure,
                    Beat = vm.Beat,
                    Tick = vm.Tick,
                    Color = vm.MarkerColor,
                    MarkerType = vm.MarkerType,
                    Track = vm.Track,
                };
            }
            return midMarker;
        }

        /// <summary>
        /// Collects settings for rule-based marker insertion. Previous settings, when given, are
        /// loaded through InitializeSettings after the series flags are set, so the window reopens
        /// with the last choices. OK copies the view-model fields into a new
        /// AdvancedInsertMarkerSettings; cancel returns null.
        /// </summary>
        public AdvancedInsertMarkerSettings AdvancedInsertMarker(IcSeries icSeries, AdvancedInsertMarkerSettings previousSettings = null)
        {
            AdvancedInsertMarkerSettings result = null;

            CustomInsertMarkerWindowViewModel vm = new CustomInsertMarkerWindowViewModel()
            {
                IcSeries = icSeries
            };

            if (icSeries == IcSeries.NY8L)
            {
                vm.SupportMultiMarkerType = true;
            }

            if (previousSettings != null)
            {
                vm.InitializeSettings(previousSettings);
            }

            CustomInsertMarkerWindow dialog = new CustomInsertMarkerWindow()
            {
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                // Two names differ between the two sides: MarkColors feeds MarkerColors, and
                // EnableLengthCondition feeds EnableNoteCondition.
                result = new AdvancedInsertMarkerSettings()
                {
                    EnableTrackRange = vm.EnableTrackRange,
                    TrackRangeType = vm.TrackRangeType,
                    TrackRangeNumbers = vm.TrackRangeNumbers,
                    EnableMeasureRange = vm.EnableMeasureRange,
                    MeasureRangeType = vm.MeasureRangeType,
                    MeasureRangeNumbers = vm.MeasureRangeNumbers,
                    EnablePitchRange = vm.EnablePitchRange,
                    PitchRangeType = vm.PitchRangeType,
                    PitchRangeNumbers = vm.PitchRangeNumbers,
                    MarkerColors = vm.MarkColors,
                    MarkerColor = vm.MarkerColor,
                    EnableColorRandom = vm.EnableColorRandom,
                    MarkerType = vm.MarkerType,
                    Track = vm.Track,
                    MarkerNumber = vm.MarkerNumber,
                    EnableMarkerNumberSwitch = vm.EnableMarkerNumberSwitch,
                    MarkerNumberSwitchMaximum = vm.MarkerNumberSwitchMaximum,
                    EnablePitchCondition = vm.EnablePitchCondition,
                    PitchCondition = vm.PitchCondition,
                    PitchCompare = vm.PitchCompare,
                    PitchConditionNumber = vm.PitchConditionNumber,
                    PitchIntervalCompare = vm.PitchIntervalCompare,
                    PitchInterval = vm.PitchInterval,
                    EnableNoteCondition = vm.EnableLengthCondition,
                    NoteIntervalUnit = vm.NoteIntervalUnit,
                    NoteCondition = vm.NoteCondition,
                    NoteCompare = vm.NoteCompare,
                    NoteDuration = vm.NoteDuration,
                    NoteIntervalCompare = vm.NoteIntervalCompare,
                    NoteInterval = vm.NoteInterval,
                    EnableMeasureCondition = vm.EnableMeasureCondition,
                    MeasureCondition = vm.MeasureCondition,
                    SerialNoteNumbers = vm.SerialNoteNumbers,
                    SpecifyBeats = vm.SpecifyBeats,
                };
            }
            return result;
        }

        /// <summary>
        /// Loads the markers together with the MIDI data into the marker list window. On OK it
        /// returns a new list holding vm.MidiMarkers in order; on cancel it returns null.
        /// </summary>
        public List<MidMarker> EditMarkList(List<MidMarker> markers, NormalMidiFile midiDataBase, IcSeries icSeries)
        {
            List<MidMarker> newMarkers = null;

            MarkerListViewModel vm = new MarkerListViewModel()
            {
                IcSeries = icSeries
            };
            if (icSeries == IcSeries.NY8L)
            {
                vm.SupportMultiMarkerType = true;
            }
            vm.InitialMarkerList(markers, midiDataBase);

            MarkListWindow dialog = new MarkListWindow()
            {
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                newMarkers = new List<MidMarker>();
                foreach (var marker in vm.MidiMarkers)
                {
                    newMarkers.Add(marker);
                }
            }

            return newMarkers;
        }

        /// <summary>
        /// Edits a note's time, channel, note number, velocity and length. OK returns a new
        /// NoteOnEvent built from the edited values. A null note or a cancelled window returns
        /// null.
        /// </summary>
        public NoteOnEvent EditMidiNoteProperties(NoteOnEvent note)
        {
            NoteOnEvent newNote = null;
            if (note != null)
            {
                MidiNotePropertiesViewModel vm = new MidiNotePropertiesViewModel()
                {
                    AbsoluteTime = note.AbsoluteTime,
                    Channel = note.Channel,
                    NoteNumber = note.NoteNumber,
                    Velocity = note.Velocity,
                    Duration = note.NoteLength
                };
                MidiNotePropertiesWindow dialog = new MidiNotePropertiesWindow()
                {
                    DataContext = vm
                };
                if (Application.Current.MainWindow != null)
                {
                    dialog.Owner = Application.Current.MainWindow;
                }
                if (true == dialog.ShowDialog())
                {
                    newNote = new NoteOnEvent(vm.AbsoluteTime, vm.Channel,
                        vm.NoteNumber, vm.Velocity, vm.Duration);
                }
            }

            return newNote;
        }

        /// <summary>
        /// A null or empty rename map returns null without showing a window. Otherwise the view
        /// model's edited map is returned on OK.
        /// </summary>
        public Dictionary<string, string> RenameFiles(Dictionary<string, string> renameDic)
        {
            Dictionary<string, string> newRenameDic = null;

            if (renameDic == null || renameDic.Count <= 0)
            {
                return newRenameDic;
            }

            RenameFilesViewModel vm = new RenameFilesViewModel();
            vm.Initialize(renameDic);

            RenameFilesWindow dialog = new RenameFilesWindow()
            {
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                newRenameDic = vm.RenameDictionary;
            }

            return newRenameDic;
        }

        /// <summary>
        /// Like RenameFiles, but the list of names already in use is given to the view model before
        /// Initialize reads the rename map.
        /// </summary>
        public Dictionary<string, string> RenameIdbFiles(Dictionary<string, string> renameDic, List<string> usedFileNames)
        {
            Dictionary<string, string> newRenameDic = null;

            if (renameDic == null || renameDic.Count <= 0)
            {
                return newRenameDic;
            }

            RenameIdbFilesViewModel vm = new RenameIdbFilesViewModel()
            {
                UsedNames = usedFileNames,
            };
            vm.Initialize(renameDic);

            RenameIdbFilesWindow dialog = new RenameIdbFilesWindow()
            {
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                newRenameDic = vm.RenameDictionary;
            }

            return newRenameDic;
        }

        /// <summary>
        /// Pre-fills the rename window with name and returns the new name, or an empty string on
        /// cancel.
        /// </summary>
        public string RenameSourceFile(string name)
        {
            string newName = string.Empty;

            RenameViewModel vm = new RenameViewModel()
            {
                NewName = name
            };
            RenameWindow dialog = new RenameWindow()
            {
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                newName = vm.NewName;
            }

            return newName;
        }

        /// <summary>
        /// General name editor with a caller-supplied title and list of names already taken.
        /// Returns the new name, or an empty string on cancel.
        /// </summary>
        public string EditName(string fileName, List<string> usedFileNames, string title)
        {
            string newName = string.Empty;

            EditNameViewModel vm = new EditNameViewModel()
            {
                NewName = fileName,
                Title = title,
                UsedNames = usedFileNames,
            };
            EditNameWindow dialog = new EditNameWindow()
            {
                DataContext = vm
            };
            if (Application.Current.MainWindow != null)
            {
                dialog.Owner = Application.Current.MainWindow;
            }
            if (true == dialog.ShowDialog())
            {
                newName = vm.NewName;
            }

            return newName;
        }

        /// <summary>
        /// Picks one .md2 file. When the remembered folder exists, it replaces initialDirectory
        /// before the dialog is built. A confirmed pick updates that folder, and cancel returns an
        /// empty string.
        /// </summary>
        public string OpenMd2File(string initialDirectory)
        {
            string fileName = string.Empty;

            if (_previousMd2FileDirectory != string.Empty && Directory.Exists(_previousMd2FileDirectory))
            {
                initialDirectory = _previousMd2FileDirectory;
            }

            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = false,
                Title = UiService.GetValueByKey("OpenMelodyDatabase"),
                Filter = "Melody DataBase|*.md2",
                InitialDirectory = initialDirectory,
            };
            if (true == dialog.ShowDialog())
            {
                fileName = dialog.FileName;
                _previousMd2FileDirectory = Path.GetDirectoryName(fileName);
            }
            return fileName;
        }

    }
}
