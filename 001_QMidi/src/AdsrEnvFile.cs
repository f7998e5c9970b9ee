/*
 * Holds one envelope document in memory: a format version, tool information, an optional WavFile,
 * an ordered list of envelope nodes, an optional ADSR set of ranges, and the name and path of the
 * file. AdsrEnvFileReader builds one from XML and AdsrEnvFileWriter turns one back into XML, but
 * the writer does not store Name or FilePath. Clone makes a copy with its own node list and its
 * own ADSR holder. The copy shares WavFile and the Range objects with the original.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi
{
    [Serializable]
    public class AdsrEnvFile
    {
        #region フィールド

        private WavFile _wavFile;
        private Version _formatVersion = new Version(1, 0, 0, 0);
        private ToolInformation _toolInformation = new ToolInformation();
        private List<EnvNode> _envNodes = new List<EnvNode>();
        private ADSR _adsr = new ADSR();
        private string _name = string.Empty;
        private string _filePath = string.Empty;

        #endregion

        //--------------------------------------------------

        #region プロパティ

        public Version FormatVersion
        {
            get
            {
                return this._formatVersion;
            }

            set
            {
                this._formatVersion = value;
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
        
        public WavFile WavFile
        {
            get
            {
                return this._wavFile;
            }

            set
            {
                this._wavFile = value;
            }
        }
        
        public List<EnvNode> EnvNodes
        {
            get
            {
                return this._envNodes;
            }

            set
            {
                this._envNodes = value;
            }
        }

        public ADSR ADSR
        {
            get
            {
                return this._adsr;
            }

            set
            {
                this._adsr = value;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        public string FilePath
        {
            get
            {
                return this._filePath;
            }

            set
            {
                this._filePath = value;
            }
        }

        #endregion

        //--------------------------------------------------

        #region コンストラクタ

        public AdsrEnvFile()
        {
            // A parameterless Version is 0.0 with Build and Revision at -1. Setting it here gives
            // the writer a non-null Version whose parts it can read.
            this._toolInformation.Version = new Version();
        }

        #endregion

        //--------------------------------------------------

        #region メソッド

        public AdsrEnvFile Clone()
        {
            // FormatVersion is rebuilt from its four parts, so it must be non-null and must have
            // Build and Revision set, because the four-argument Version constructor throws on a -1
            // part. ToolInformation must also be non-null. WavFile, the ADSR Range objects and
            // ToolInformation.Version are shared with the original.
            AdsrEnvFile adsrEnvFile = new AdsrEnvFile()
            {
                ADSR = this.ADSR == null ? null : new ADSR()
                {
                    Attack = this.ADSR.Attack,
                    Decay = this.ADSR.Decay,
                    Sustain = this.ADSR.Sustain,
                    Release = this.ADSR.Release
                },
                FilePath = this.FilePath,
                FormatVersion = new Version(this._formatVersion.Major, this._formatVersion.Minor, this._formatVersion.Build, this._formatVersion.Revision),
                Name = this.Name,
                WavFile = this.WavFile,
                ToolInformation = new ToolInformation()
                {
                    Name = this._toolInformation.Name,
                    Version = this._toolInformation.Version
                }
            };

            // Each node is copied field by field, so edits to the clone's nodes or list leave the
            // original untouched. A null entry in the list throws here.
            foreach (EnvNode originalntEnvNode in this._envNodes)
            {
                EnvNode envNode = new EnvNode()
                {
                    Abscissa = originalntEnvNode.Abscissa,
                    Ordinate = originalntEnvNode.Ordinate,
                    Type = originalntEnvNode.Type
                };

                adsrEnvFile.EnvNodes.Add(envNode);
            }

            return adsrEnvFile;
        }
        #endregion

    }
}
