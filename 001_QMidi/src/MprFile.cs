using System;
using System.Collections.Generic;

namespace Q_Midi
{
    public class MprFile
    {
        #region フィールド

        /// <summary>
        /// Starts as a parameterless Version, which is 0.0 with Build and Revision at -1, until a
        /// caller sets it.
        /// </summary>
        private Version _formatVersion = new Version();
        private ToolInformation _toolInformation = new ToolInformation();
        private DemoConfigs _demoConfigs = new DemoConfigs();
        private List<MidiFile> _midiFiles = new List<MidiFile>();
        private List<EnvelpoeFile> _envelpoeFiles = new List<EnvelpoeFile>();
        private List<InstrumentFile> _instrumentFiles = new List<InstrumentFile>();
        private IdbFileConfigs _idbFileConfigs = new IdbFileConfigs();
        private List<AdsrEnvFile> _ev1Files = new List<AdsrEnvFile>();
        private List<AdsrEnvFile> _ev2Files = new List<AdsrEnvFile>();
        /// <summary>
        /// Like the other lists here, this starts empty.
        /// </summary>
        private List<MidiPackFile> _midiPackFiles = new List<MidiPackFile>();

        #endregion

        //--------------------------------------------------

        #region プロパティ

        public readonly Version RevisionVersion = new Version(1, 8, 0, 0);

        public Version FormatVersion
        {
            get
            {
                return _formatVersion;
            }

            set
            {
                _formatVersion = value;
            }
        }
        
        public ToolInformation ToolInformation
        {
            get
            {
                return this._toolInformation;
            }

            set
            {
                this._toolInformation = value;
            }
        }

        public DemoConfigs DemoConfigs
        {
            get
            {
                return this._demoConfigs;
            }

            set
            {
                this._demoConfigs = value;
            }
        }

        public List<MidiFile> MidiFiles
        {
            get
            {
                return _midiFiles;
            }

            set
            {
                _midiFiles = value;
            }
        }

        public List<MidiPackFile> MidiPackFiles
        {
            get
            {
                return this._midiPackFiles;
            }

            set
            {
                this._midiPackFiles = value;
            }
        }

        public List<EnvelpoeFile> EnvelpoeFiles
        {
            get
            {
                return _envelpoeFiles;
            }

            set
            {
                _envelpoeFiles = value;
            }
        }

        public List<InstrumentFile> InstrumentFiles
        {
            get
            {
                return _instrumentFiles;
            }

            set
            {
                _instrumentFiles = value;
            }
        }

        public IdbFileConfigs IdbFileConfigs
        {
            get
            {
                return _idbFileConfigs;
            }

            set
            {
                _idbFileConfigs = value;
            }
        }

        #endregion

        //--------------------------------------------------

        #region コンストラクタ

        public MprFile()
        {

        }

        #endregion
    }
}
