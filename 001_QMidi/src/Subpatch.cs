/*
 * Holds one serializable set of sample-playback settings: pitch bounds, a source wave, envelope
 * ranges, four encode-algorithm slots, four amplitude node lists and vibrato values. It converts
 * between that set and the PitchSection and Timbre shapes. The two constructors read a
 * PitchSection or a Timbre and rebuild ranges, encode algorithms and amplitude nodes as new
 * objects, so later edits to the source range, algorithm or node objects do not reach this copy.
 * The two Convert methods go the other way, but only the four node lists are rebuilt there,
 * through CloneNodes; ranges, algorithms and the source WavFile are handed over as the fields
 * stand. The public properties are plain get/set pairs with no checks.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi
{
    [Serializable]
    public class Subpatch
    {
        #region Field

        /// <summary>
        /// BasePitch, MaxPitch and MinPitch all start at 24. A Subpatch built with the
        /// parameterless constructor, or from a Timbre (which never reads the bounds), therefore
        /// has MinPitch and MaxPitch both equal to 24.
        /// </summary>
        private int _basePitch = 24;
        private int _maxPitch = 24;
        private int _minPitch = 24;

        /// <summary>
        /// The four amplitude lists start as empty lists rather than null. The constructors leave
        /// them empty when the source list is null, and CloneNodes needs them non-null.
        /// </summary>
        private List<INode> _originalDefaultAmplitudeNodes =
            new List<INode>();

        private List<INode> _originalAmplitudeNodes = new List<INode>();
        private List<INode> _synthesizeDefaultAmplitudeNodes = new List<INode>();
        private List<INode> _synthesizeAmplitudeNodes = new List<INode>();
        /// <summary>
        /// Holds only a path string. The PitchSection constructor copies EnvFile.FilePath into it,
        /// and neither Convert method passes it on.
        /// </summary>
        private string _applyEnvFile = string.Empty;
        private EncodeQuality _encodeQuality;

        /// <summary>
        /// Four encode-algorithm slots, each null until a constructor or setter fills it.
        /// </summary>
        private IEncodeAlgorithm _ny5PlusEncodeAlgorithm;
        private IEncodeAlgorithm _ny6EncodeAlgorithm;
        private IEncodeAlgorithm _ny7EncodeAlgorithm;
        private IEncodeAlgorithm _nxpEncodeAlgorithm;

        /// <summary>
        /// The four ranges stay null unless the source supplies them. Both Convert methods assign
        /// these fields to the result as they are.
        /// </summary>
        private Range _loopRange;
        private Range _attackDecayRange;
        private Range _sustainRange;
        private Range _releaseRange;
        private string _name = string.Empty;
        private int _number;
        /// <summary>
        /// Assigned directly from the source and never cloned, so this Subpatch and the
        /// PitchSection or Timbre it came from refer to the same WavFile object. It may be null.
        /// </summary>
        private WavFile _applyWavFile;
        private SynthesizeMode _synthesizeMode = SynthesizeMode.HeadAndTail;
        private double _synthesizeWavTime = 4000;
        /// <summary>
        /// Vibrato starts disabled with frequency 6, depth 8 and delay 0.
        /// </summary>
        private bool _vibratoEnabled;
        private int _vibratoFrequency = 6;
        private int _vibratoDepth = 8;
        private double _vibratoDelay;

        /// <summary>
        /// Builds a new list of new nodes that carry the same Abscissa and Ordinate, so callers of
        /// the Convert methods can edit the returned nodes without touching this object's lists.
        /// Only LineNode and CurveNode are recognised and any other INode type is silently left
        /// out: a list of three nodes with one of another type comes back with two. The input must
        /// be non-null, because foreach over null throws.
        /// </summary>
        private List<INode> CloneNodes(List<INode> nodes)
        {
            var list = new List<INode>();
            foreach (var node in nodes)
            {
                INode temp = null;
                if (node is LineNode)
                {
                    temp = new LineNode();
                }
                else if (node is CurveNode)
                {
                    temp = new CurveNode();
                }

                if (temp != null)
                {
                    temp.Abscissa = node.Abscissa;
                    temp.Ordinate = node.Ordinate;
                    list.Add(temp);
                }
            }

            return list;
        }

        #endregion


        #region Ctor

        /// <summary>
        /// Leaves every field at its initial value: pitches 24, mode HeadAndTail, empty node lists,
        /// null ranges, null algorithms and no source file.
        /// </summary>
        public Subpatch()
        {
        }

        /// <summary>
        /// Copies a PitchSection field by field. Range, algorithm, node-list, EnvFile and Vibrato
        /// members are each checked for null first, so a missing one leaves the matching field at
        /// its initial value instead of throwing. The pitchSection argument itself must be
        /// non-null.
        /// </summary>
        public Subpatch(PitchSection pitchSection)
        {
            if (pitchSection.AttackDecayRange != null)
            {
                // A new Range is built from Start and End. Later changes to the PitchSection's
                // range object therefore do not alter this one.
                _attackDecayRange = new Range(pitchSection.AttackDecayRange.Start,
                    pitchSection.AttackDecayRange.End);
            }

            _basePitch = pitchSection.BasePitch;

            if (pitchSection.LoopRange != null)
            {
                _loopRange = new Range(pitchSection.LoopRange.Start,
                    pitchSection.LoopRange.End);
            }

            _maxPitch = pitchSection.MaxPitch;
            _minPitch = pitchSection.MinPitch;
            _synthesizeMode = pitchSection.Mode;
            _name = pitchSection.Name;
            _number = pitchSection.Number;

            // Each algorithm is rebuilt as a new instance of its concrete type with only Head and
            // Tail copied. No other member of the source algorithm is read.
            if (pitchSection.NxpEncodeAlgorithm != null)
            {
                _nxpEncodeAlgorithm = new NxpEncodeAlgorithm
                {
                    Head = pitchSection.NxpEncodeAlgorithm.Head,
                    Tail = pitchSection.NxpEncodeAlgorithm.Tail
                };
            }

            if (pitchSection.Ny5PlusEncodeAlgorithm != null)
            {
                _ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm
                {
                    Head = pitchSection.Ny5PlusEncodeAlgorithm.Head,
                    Tail = pitchSection.Ny5PlusEncodeAlgorithm.Tail
                };
            }

            if (pitchSection.Ny6EncodeAlgorithm != null)
            {
                _ny6EncodeAlgorithm = new Ny6EncodeAlgorithm
                {
                    Head = pitchSection.Ny6EncodeAlgorithm.Head,
                    Tail = pitchSection.Ny6EncodeAlgorithm.Tail
                };
            }

            if (pitchSection.Ny7EncodeAlgorithm != null)
            {
                _ny7EncodeAlgorithm = new Ny7EncodeAlgorithm
                {
                    Head = pitchSection.Ny7EncodeAlgorithm.Head,
                    Tail = pitchSection.Ny7EncodeAlgorithm.Tail
                };
            }

            // Node lists are rebuilt one node at a time. LineNode and CurveNode are recreated with
            // the same Abscissa and Ordinate, any other node type is dropped, and a null source
            // list keeps the field's empty list. The same pattern repeats for the three lists
            // below.
            if (pitchSection.OriginalAmplitudeNodes != null)
            {
                _originalAmplitudeNodes.Clear();
                foreach (var node in pitchSection.OriginalAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _originalAmplitudeNodes.Add(temp);
                    }
                }
            }

            if (pitchSection.OriginalDefaultAmplitudeNodes != null)
            {
                _originalDefaultAmplitudeNodes.Clear();
                foreach (var node in pitchSection.OriginalDefaultAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _originalDefaultAmplitudeNodes.Add(temp);
                    }
                }
            }

            _encodeQuality = pitchSection.Quality;

            if (pitchSection.ReleaseRange != null)
            {
                _releaseRange = new Range(pitchSection.ReleaseRange.Start,
                    pitchSection.ReleaseRange.End);
            }

            _applyWavFile = pitchSection.SourceFile;

            // Only the path is kept; the EnvFile object itself is not stored.
            if (pitchSection.EnvFile != null)
            {
                _applyEnvFile = pitchSection.EnvFile.FilePath;
            }

            if (pitchSection.SustainRange != null)
            {
                _sustainRange = new Range(pitchSection.SustainRange.Start,
                    pitchSection.SustainRange.End);
            }

            if (pitchSection.SynthesizeAmplitudeNodes != null)
            {
                _synthesizeAmplitudeNodes.Clear();
                foreach (var node in pitchSection.SynthesizeAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _synthesizeAmplitudeNodes.Add(temp);
                    }
                }
            }

            if (pitchSection.SynthesizeDefaultAmplitudeNodes != null)
            {
                _synthesizeDefaultAmplitudeNodes.Clear();
                foreach (var node in pitchSection.SynthesizeDefaultAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _synthesizeDefaultAmplitudeNodes.Add(temp);
                    }
                }
            }

            _synthesizeWavTime = pitchSection.SynthesizeWavTime;

            // The four vibrato values are copied together and only when Vibrato is non-null;
            // otherwise the initial values stay.
            if (pitchSection.Vibrato != null)
            {
                _vibratoDelay = pitchSection.Vibrato.Delay;
                _vibratoDepth = pitchSection.Vibrato.Depth;
                _vibratoEnabled = pitchSection.Vibrato.IsEnabled;
                _vibratoFrequency = pitchSection.Vibrato.Frequency;
            }
        }

        /// <summary>
        /// Copies a Timbre in the same way as the PitchSection constructor, with three differences.
        /// MinPitch and MaxPitch are not read and stay 24. No env file is read, so EnvFile stays
        /// empty. No vibrato is read, so the vibrato fields keep their initial values.
        /// </summary>
        public Subpatch(Timbre timbre)
        {
            if (timbre.AttackDecayRange != null)
            {
                _attackDecayRange = new Range(timbre.AttackDecayRange.Start,
                    timbre.AttackDecayRange.End);
            }

            _basePitch = timbre.BasePitch;

            if (timbre.LoopRange != null)
            {
                _loopRange = new Range(timbre.LoopRange.Start,
                    timbre.LoopRange.End);
            }

            _synthesizeMode = timbre.Mode;
            _name = timbre.Name;
            _number = timbre.Number;

            if (timbre.NxpEncodeAlgorithm != null)
            {
                _nxpEncodeAlgorithm = new NxpEncodeAlgorithm
                {
                    Head = timbre.NxpEncodeAlgorithm.Head,
                    Tail = timbre.NxpEncodeAlgorithm.Tail
                };
            }

            if (timbre.Ny5PlusEncodeAlgorithm != null)
            {
                _ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm
                {
                    Head = timbre.Ny5PlusEncodeAlgorithm.Head,
                    Tail = timbre.Ny5PlusEncodeAlgorithm.Tail
                };
            }

            if (timbre.Ny6EncodeAlgorithm != null)
            {
                _ny6EncodeAlgorithm = new Ny6EncodeAlgorithm
                {
                    Head = timbre.Ny6EncodeAlgorithm.Head,
                    Tail = timbre.Ny6EncodeAlgorithm.Tail
                };
            }

            if (timbre.Ny7EncodeAlgorithm != null)
            {
                _ny7EncodeAlgorithm = new Ny7EncodeAlgorithm
                {
                    Head = timbre.Ny7EncodeAlgorithm.Head,
                    Tail = timbre.Ny7EncodeAlgorithm.Tail
                };
            }

            if (timbre.OriginalAmplitudeNodes != null)
            {
                _originalAmplitudeNodes.Clear();
                foreach (var node in timbre.OriginalAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _originalAmplitudeNodes.Add(temp);
                    }
                }
            }

            if (timbre.OriginalDefaultAmplitudeNodes != null)
            {
                _originalDefaultAmplitudeNodes.Clear();
                foreach (var node in timbre.OriginalDefaultAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _originalDefaultAmplitudeNodes.Add(temp);
                    }
                }
            }

            _encodeQuality = timbre.Quality;

            if (timbre.ReleaseRange != null)
            {
                _releaseRange = new Range(timbre.ReleaseRange.Start,
                    timbre.ReleaseRange.End);
            }

            _applyWavFile = timbre.SourceFile;

            if (timbre.SustainRange != null)
            {
                _sustainRange = new Range(timbre.SustainRange.Start,
                    timbre.SustainRange.End);
            }

            if (timbre.SynthesizeAmplitudeNodes != null)
            {
                _synthesizeAmplitudeNodes.Clear();
                foreach (var node in timbre.SynthesizeAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _synthesizeAmplitudeNodes.Add(temp);
                    }
                }
            }

            if (timbre.SynthesizeDefaultAmplitudeNodes != null)
            {
                _synthesizeDefaultAmplitudeNodes.Clear();
                foreach (var node in timbre.SynthesizeDefaultAmplitudeNodes)
                {
                    INode temp = null;
                    if (node is LineNode)
                    {
                        temp = new LineNode(node.Abscissa, node.Ordinate);
                    }
                    else if (node is CurveNode)
                    {
                        temp = new CurveNode(node.Abscissa, node.Ordinate);
                    }

                    if (temp != null)
                    {
                        _synthesizeDefaultAmplitudeNodes.Add(temp);
                    }
                }
            }

            _synthesizeWavTime = timbre.SynthesizeWavTime;
        }

        #endregion


        #region Method

        /// <summary>
        /// Builds a new PitchSection from the current fields. The node lists are fresh copies from
        /// CloneNodes, but the ranges, algorithms and SourceFile are assigned as they are, so
        /// editing the source WavFile through the result also changes what this Subpatch holds.
        /// EnvFile is not part of the result.
        /// </summary>
        public PitchSection ConvertToPitchSection()
        {
            // The nested Vibrato initializer has no new, so it sets Delay, Depth, Frequency and
            // IsEnabled on the Vibrato object that the new PitchSection already holds. If that
            // property were null, this would throw a NullReferenceException.
            var pitchSection = new PitchSection
            {
                AttackDecayRange = _attackDecayRange,
                BasePitch = _basePitch,
                LoopRange = _loopRange,
                MaxPitch = _maxPitch,
                MinPitch = _minPitch,
                Mode = _synthesizeMode,
                Name = _name,
                Number = _number,
                Quality = _encodeQuality,
                Ny5PlusEncodeAlgorithm = _ny5PlusEncodeAlgorithm,
                Ny6EncodeAlgorithm = _ny6EncodeAlgorithm,
                Ny7EncodeAlgorithm = _ny7EncodeAlgorithm,
                NxpEncodeAlgorithm = _nxpEncodeAlgorithm,
                ReleaseRange = _releaseRange,
                SourceFile = _applyWavFile,
                SustainRange = _sustainRange,
                SynthesizeWavTime = _synthesizeWavTime,
                OriginalAmplitudeNodes = CloneNodes(_originalAmplitudeNodes),
                OriginalDefaultAmplitudeNodes = CloneNodes(_originalDefaultAmplitudeNodes),
                SynthesizeAmplitudeNodes = CloneNodes(_synthesizeAmplitudeNodes),
                SynthesizeDefaultAmplitudeNodes = CloneNodes(_synthesizeDefaultAmplitudeNodes),
                Vibrato =
                {
                    Delay = _vibratoDelay,
                    Depth = _vibratoDepth,
                    Frequency = _vibratoFrequency,
                    IsEnabled = _vibratoEnabled
                }
            };

            return pitchSection;
        }

        /// <summary>
        /// Mirrors ConvertToPitchSection, but the Timbre initializer sets no MinPitch, MaxPitch or
        /// vibrato value, so those stay only on this Subpatch. Node lists are cloned the same way,
        /// and other references are assigned as they are.
        /// </summary>
        public Timbre ConvertToTimbre()
        {
            var timbre = new Timbre
            {
                AttackDecayRange = _attackDecayRange,
                BasePitch = _basePitch,
                LoopRange = _loopRange,
                Mode = _synthesizeMode,
                Name = _name,
                Number = _number,
                Quality = _encodeQuality,
                Ny5PlusEncodeAlgorithm = _ny5PlusEncodeAlgorithm,
                Ny6EncodeAlgorithm = _ny6EncodeAlgorithm,
                Ny7EncodeAlgorithm = _ny7EncodeAlgorithm,
                NxpEncodeAlgorithm = _nxpEncodeAlgorithm,
                ReleaseRange = _releaseRange,
                SourceFile = _applyWavFile,
                SustainRange = _sustainRange,
                SynthesizeWavTime = _synthesizeWavTime,
                OriginalAmplitudeNodes = CloneNodes(_originalAmplitudeNodes),
                OriginalDefaultAmplitudeNodes = CloneNodes(_originalDefaultAmplitudeNodes),
                SynthesizeAmplitudeNodes = CloneNodes(_synthesizeAmplitudeNodes),
                SynthesizeDefaultAmplitudeNodes = CloneNodes(_synthesizeDefaultAmplitudeNodes)
            };

            return timbre;
        }

        #endregion


        #region Property

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public int Number
        {
            get => _number;
            set => _number = value;
        }

        public int BasePitch
        {
            get => _basePitch;
            set => _basePitch = value;
        }

        /// <summary>
        /// MinPitch and MaxPitch are not checked against each other or against BasePitch.
        /// </summary>
        public int MinPitch
        {
            get => _minPitch;
            set => _minPitch = value;
        }

        public int MaxPitch
        {
            get => _maxPitch;
            set => _maxPitch = value;
        }

        public WavFile SourceFile
        {
            get => _applyWavFile;
            set => _applyWavFile = value;
        }

        /// <summary>
        /// A path string, unlike the EnvFile member of PitchSection it is read from, which carries
        /// a FilePath.
        /// </summary>
        public string EnvFile
        {
            get => _applyEnvFile;
            set => _applyEnvFile = value;
        }

        /// <summary>
        /// 编码质量
        /// </summary>
        public EncodeQuality Quality
        {
            get => _encodeQuality;
            set => _encodeQuality = value;
        }

        public IEncodeAlgorithm Ny5PlusEncodeAlgorithm
        {
            get => _ny5PlusEncodeAlgorithm;
            set => _ny5PlusEncodeAlgorithm = value;
        }

        public IEncodeAlgorithm Ny6EncodeAlgorithm
        {
            get => _ny6EncodeAlgorithm;
            set => _ny6EncodeAlgorithm = value;
        }

        public IEncodeAlgorithm Ny7EncodeAlgorithm
        {
            get => _ny7EncodeAlgorithm;
            set => _ny7EncodeAlgorithm = value;
        }

        public IEncodeAlgorithm NxpEncodeAlgorithm
        {
            get => _nxpEncodeAlgorithm;
            set => _nxpEncodeAlgorithm = value;
        }

        public SynthesizeMode Mode
        {
            get => _synthesizeMode;
            set => _synthesizeMode = value;
        }

        /// <summary>
        /// No unit or range is enforced here; the initial value is 4000.
        /// </summary>
        public double SynthesizeWavTime
        {
            get => _synthesizeWavTime;
            set => _synthesizeWavTime = value;
        }

        public Range LoopRange
        {
            get => _loopRange;
            set => _loopRange = value;
        }

        public Range AttackDecayRange
        {
            get => _attackDecayRange;
            set => _attackDecayRange = value;
        }

        public Range SustainRange
        {
            get => _sustainRange;
            set => _sustainRange = value;
        }

        public Range ReleaseRange
        {
            get => _releaseRange;
            set => _releaseRange = value;
        }

        /// <summary>
        /// The node-list setters accept any list, including null. A null list makes the next
        /// Convert call throw inside CloneNodes.
        /// </summary>
        public List<INode> OriginalDefaultAmplitudeNodes
        {
            get => _originalDefaultAmplitudeNodes;
            set => _originalDefaultAmplitudeNodes = value;
        }

        public List<INode> OriginalAmplitudeNodes
        {
            get => _originalAmplitudeNodes;
            set => _originalAmplitudeNodes = value;
        }

        public List<INode> SynthesizeDefaultAmplitudeNodes
        {
            get => _synthesizeDefaultAmplitudeNodes;
            set => _synthesizeDefaultAmplitudeNodes = value;
        }

        public List<INode> SynthesizeAmplitudeNodes
        {
            get => _synthesizeAmplitudeNodes;
            set => _synthesizeAmplitudeNodes = value;
        }

        public bool VibratoEnabled
        {
            get => _vibratoEnabled;
            set => _vibratoEnabled = value;
        }

        public int VibratoFrequency
        {
            get => _vibratoFrequency;
            set => _vibratoFrequency = value;
        }

        public int VibratoDepth
        {
            get => _vibratoDepth;
            set => _vibratoDepth = value;
        }

        public double VibratoDelay
        {
            get => _vibratoDelay;
            set => _vibratoDelay = value;
        }

        #endregion
    }
}
