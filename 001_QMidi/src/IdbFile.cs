using System;
using System.Collections.Generic;
using System.IO;

namespace Q_Midi
{
    public class IdbFile : GalaSoft.MvvmLight.ObservableObject, IDisposable
    {
        public string FileName { get; private set; } = string.Empty;

        private string _filePath = string.Empty;

        private bool _isChanged;

        /// <summary>
        /// This field holds format version.
        /// </summary>
        private Version _formatVersion = new Version(3, 1, 0, 0);

        /// <summary>
        /// This property gets and sets synthesizer program special code.
        /// </summary>
        public string IcSeries { get; set; } = string.Empty;

        /// <summary>
        /// This property gets and sets synthesizer program version code.
        /// </summary>
        public string IcBody { get; set; } = string.Empty;

        /// <summary>
        /// This property gets and sets temp directory.
        /// </summary>
        public string TempDirectory { get; set; } = string.Empty;

        private IdbType _type;

        private List<Instrument> _instruments;

        private List<Percussion> _percussions;

        private List<WavFile> _wavFiles;

        private List<EnvFile> _ev1Files;

        private List<EnvFile> _ev2Files;

        private List<AdsrEnvFile> _envFiles;

        public IdbFile()
        {
            _instruments = new List<Instrument>();
            _percussions = new List<Percussion>();
            _wavFiles = new List<WavFile>();
            _ev1Files = new List<EnvFile>();
            _ev2Files = new List<EnvFile>();
            _envFiles = new List<AdsrEnvFile>();
        }

        public void Dispose()
        {
            _instruments.Clear();
            _percussions.Clear();
            _wavFiles.Clear();
            _ev1Files.Clear();
            _ev2Files.Clear();
            _instruments = null;
            _percussions = null;
            _wavFiles = null;
            _ev1Files = null;
            _ev2Files = null;
            if (Directory.Exists(TempDirectory))
            {
                string[] files = Directory.GetFiles(TempDirectory);
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            string msg = ex.Message;
                        }
                    }
                    try
                    {
                        Directory.Delete(TempDirectory);
                    }
                    catch (Exception ex)
                    {
                        string msg = ex.Message;
                    }
                }
            }
        }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                RaisePropertyChanged("FilePath");
                FileName = System.IO.Path.GetFileName(_filePath);
                RaisePropertyChanged("FileName");
            }
        }

        public bool IsChanged
        {
            get { return _isChanged; }
            set
            {
                if (_isChanged == value)
                {
                    return;
                }
                _isChanged = value;
                RaisePropertyChanged("IsChanged");
            }
        }

        /// <summary>
        /// This property gets and sets format version.
        /// </summary>
        public Version FormatVersion
        {
            get { return _formatVersion; }
            set
            {
                if (_formatVersion == value)
                {
                    return;
                }
                _formatVersion = value;
                RaisePropertyChanged("FormatVersion");
            }
        }

        /// <summary>
        /// This property gets and sets type.
        /// </summary>
        public IdbType Type
        {
            get { return _type; }
            set
            {
                if (_type == value)
                {
                    return;
                }
                _type = value;
                RaisePropertyChanged("Type");
            }
        }

        /// <summary>
        /// This property gets or sets Ny5/Ny5+ subpatch count, use to record subpatch count that include in original file.
        /// </summary>
        public int Ny5PlusSubpatchCount { get; set; }

        /// <summary>
        /// This property gets and sets instruments.
        /// </summary>
        public List<Instrument> Instruments
        {
            get { return _instruments; }
            set
            {
                _instruments = value;
                RaisePropertyChanged("Instruments");
            }
        }

        /// <summary>
        /// This property gets and sets percussions.
        /// </summary>
        public List<Percussion> Percussions
        {
            get { return _percussions; }
            set
            {
                _percussions = value;
                RaisePropertyChanged("Percussions");
            }
        }

        /// <summary>
        /// This property gets and sets source files .
        /// </summary>
        public List<WavFile> SourceFiles
        {
            get { return _wavFiles; }
            set
            {
                _wavFiles = value;
                RaisePropertyChanged("SourceFiles");
            }
        }

        /// <summary>
        /// This property gets and sets flag that require version upgrade.
        /// </summary>
        public bool IsNeedUpgrade { get; set; }

        /// <summary>
        /// This property gets and sets Ev1 files.
        /// </summary>
        public List<EnvFile> Ev1Files
        {
            get { return _ev1Files; }
            set
            {
                _ev1Files = value;
                RaisePropertyChanged("Ev1Files");
            }
        }

        /// <summary>
        /// This property gets and sets Ev2 files.
        /// </summary>
        public List<EnvFile> Ev2Files
        {
            get { return _ev2Files; }
            set
            {
                _ev2Files = value;
                RaisePropertyChanged("Ev2Files");
            }
        }

        /// <summary>
        /// This property gets and sets Env files.
        /// </summary>
        public List<AdsrEnvFile> EnvFiles
        {
            get { return _envFiles; }
            set
            {
                _envFiles = value;
                RaisePropertyChanged("EnvFiles");
            }
        }
    }
}
