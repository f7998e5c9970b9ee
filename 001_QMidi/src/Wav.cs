/*
 * Models an envelope. EnvFile holds an ordered list of INode points, each a LineNode or CurveNode
 * with an abscissa and an ordinate, plus optional ADSR ranges and an attached WavFile. Duration is
 * the abscissa span between the first and last nodes. Clone rebuilds the nodes and ranges as new
 * objects, so editing them on the copy leaves the source untouched. Setting FilePath also derives
 * FileName, so the two properties notify together.
 */
using System.Collections.Generic;

using System.IO;
using System.Windows;

using GalaSoft.MvvmLight;


namespace Q_Midi
{
    /// <summary>
    /// A serializable point with plain get and set and no notification. The parameterless
    /// constructor leaves both coordinates at 0.
    /// </summary>
    [System.Serializable]
    public class LineNode : INode
    {
        private double _abscissa;
        private double _ordinate;

        public LineNode()
        {
        }

        public LineNode(double abscissa, double ordinate)
        {
            _abscissa = abscissa;
            _ordinate = ordinate;
        }

        public double Abscissa
        {
            get { return _abscissa; }
            set { _abscissa = value; }
        }

        public double Ordinate
        {
            get { return _ordinate; }
            set { _ordinate = value; }
        }
    }

    /// <summary>
    /// Same shape as LineNode; only the type differs. Clone tests the type to decide which kind of
    /// node to rebuild.
    /// </summary>
    [System.Serializable]
    public class CurveNode : INode
    {
        private double _abscissa;
        private double _ordinate;

        public CurveNode()
        {
        }

        public CurveNode(double abscissa, double ordinate)
        {
            _abscissa = abscissa;
            _ordinate = ordinate;
        }

        public double Abscissa
        {
            get { return _abscissa; }
            set { _abscissa = value; }
        }

        public double Ordinate
        {
            get { return _ordinate; }
            set { _ordinate = value; }
        }
    }
    public class EnvFile : ObservableObject
    {
        private ADSR _adsrSettings;
        private List<INode> _envNodes = new List<INode>();

     

        private WavFile _wavFile;

        private string _filePath = string.Empty;
        private string _fileName = string.Empty;

        public EnvFile()
        {
         
        }

        /// <summary>
        /// Copies nodes and ADSR ranges, then delegates the WavFile to its own Clone. A node that
        /// is neither a LineNode nor a CurveNode is dropped, so a list of three nodes that includes
        /// one other INode clones to two.
        /// </summary>
        public EnvFile Clone()
        {
            // Only FilePath is set here. Its setter derives FileName, so a FileName that was set
            // separately from the path is not carried over.
            EnvFile copyFile = new EnvFile()
            {
                FilePath = FilePath
            };

            foreach (var node in _envNodes)
            {
                INode copyNode = null;
                LineNode lineNode = node as LineNode;
                if (lineNode != null)
                {
                    copyNode = new LineNode()
                    {
                        Abscissa = lineNode.Abscissa,
                        Ordinate = lineNode.Ordinate
                    };
                }
                else
                {
                    CurveNode curveNode = node as CurveNode;

                    if (curveNode == null)
                    {
                        continue;
                    }

                    copyNode = new CurveNode()
                    {
                        Abscissa = curveNode.Abscissa,
                        Ordinate = curveNode.Ordinate
                    };
                }

                copyFile.EnvNodes.Add(copyNode);
            }

            if(ADSR != null)
            {
                // Each of the four ranges is rebuilt with new Range(Start, End) only when present.
                // A null Attack therefore stays null in the copy rather than becoming an empty
                // range.
                copyFile.ADSR = new ADSR();

                if (ADSR.Attack != null)
                {
                    copyFile.ADSR.Attack = new Range(ADSR.Attack.Start, ADSR.Attack.End);
                }

                if (ADSR.Decay != null)
                {
                    copyFile.ADSR.Decay = new Range(ADSR.Decay.Start, ADSR.Decay.End);
                }

                if (ADSR.Sustain != null)
                {
                    copyFile.ADSR.Sustain = new Range(ADSR.Sustain.Start, ADSR.Sustain.End);
                }

                if (ADSR.Release != null)
                {
                    copyFile.ADSR.Release = new Range(ADSR.Release.Start, ADSR.Release.End);
                }
            }

            if(WavFile != null)
            {
                copyFile.WavFile = WavFile.Clone();
            }
          
            return copyFile;
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                if (_fileName == value)
                {
                    return;
                }
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }
        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                if (_filePath == value)
                {
                    return;
                }
                _filePath = value;
                RaisePropertyChanged("FilePath");
                // Runs after the FilePath notification. For C:\Env\soft.env, FileName becomes
                // soft.env. A path ending in a separator gives an empty name.
                FileName = System.IO.Path.GetFileName(_filePath);
            }
        }

        public List<INode> EnvNodes
        {
            get { return _envNodes; }
            set
            {
                if (_envNodes == value)
                {
                    return;
                }
                _envNodes = value;
                RaisePropertyChanged("EnvNodes");
            }
        }

        /// <summary>
        /// Uses only the first and last nodes, not the smallest and largest abscissa. Nodes at 0,
        /// 40 and 120 give 120. An out-of-order list can give a negative value, and fewer than two
        /// nodes give 0.0.
        /// </summary>
        public double Duration
        {
            get
            {
                if (_envNodes.Count >= 2)
                {
                    var firstNode = _envNodes[0];
                    var last = _envNodes[_envNodes.Count - 1];

                    return last.Abscissa - firstNode.Abscissa;

                }
                else
                {
                    return 0.0;
                }
            }
        }

        public ADSR ADSR
        {
            get
            {
                return _adsrSettings;
            }
            set
            {
                if (_adsrSettings == value)
                {
                    return;
                }
                _adsrSettings = value;
                RaisePropertyChanged("ADSR");
            }
        }

        public WavFile WavFile
        {
            get
            {
                return _wavFile;
            }
            // Has no equality check and raises no notification, unlike the other setters in this
            // class.
            set
            {
                _wavFile = value;
            }
        }

    }
}
