/*
 * Describes one pitch range of an instrument: the source wav, envelope file, encoding algorithms,
 * loop and envelope ranges, synthesis settings, vibrato and four amplitude-node lists, each
 * exposed as a property that raises change notifications for bound editors.
 * GenerateSysthesizeSamples shapes the source samples with the original amplitude nodes, extends
 * them to the configured duration, then shapes them again with the synthesize nodes. Clone builds
 * a separate PitchSection through the new object's property setters, rebuilding ranges, nodes,
 * algorithms and vibrato settings. ConvertToSubpatch carries the same state into a Subpatch,
 * flattening vibrato into separate values and reducing the envelope file to its path.
 */
using GalaSoft.MvvmLight;
using Nyquest.Gui;
using Nyquest.Tools;
using Q_Midi.Properties;
using System;
using System.Collections.Generic;

namespace Q_Midi
{
    /// <summary>
    /// Marked serializable, so the fields below, with their initializer values for a new instance,
    /// make up what a binary serializer of this class records.
    /// </summary>
    [Serializable]
    public class PitchSection : ObservableObject
    {
        string _name = string.Empty;

        int _number;

        /// <summary>
        /// Base, minimum and maximum pitch all start at 24; the setters store any order they
        /// receive, so nothing here keeps MinPitch at or below BasePitch at or below MaxPitch.
        /// </summary>
        int _basePitch = 24;

        int _minPitch = 24;

        int _maxPitch = 24;

        /// <summary>
        /// Exposed as SourceFile; its Samples and SampleRate drive GenerateSysthesizeSamples, and a
        /// null file makes that method return null.
        /// </summary>
        WavFile _applyWavFile;

        AdsrEnvFile _applyEnvFile;

        EncodeQuality _encodeQuality;

        /// <summary>
        /// Of the four encoding algorithms only Ny7 is created up front; the others stay null until
        /// assigned, and Clone and ConvertToSubpatch copy just Head and Tail of whichever are
        /// present.
        /// </summary>
        IEncodeAlgorithm _ny5PlusEncodeAlgorithm;

        IEncodeAlgorithm _ny6EncodeAlgorithm;

        IEncodeAlgorithm _ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();

        IEncodeAlgorithm _nxpEncodeAlgorithm;

        /// <summary>
        /// Loop and sustain ranges feed the synthesis step in GenerateSysthesizeSamples, while
        /// attack-decay and release ranges are only carried through Clone and ConvertToSubpatch
        /// here; all four start null.
        /// </summary>
        Range _loopRange;

        Range _attackDecayRange;

        Range _sustainRange;

        Range _releaseRange;

        SynthesizeMode _synthesizeMode = SynthesizeMode.HeadAndTail;

        /// <summary>
        /// Target synthesis length in milliseconds, as the division by 1000 in
        /// GenerateSysthesizeSamples shows; the setter keeps it from being set to zero or below.
        /// </summary>
        double _synthesizeWavTime = 4000d;

        /// <summary>
        /// Stored without change notification and copied only by Clone.
        /// </summary>
        int _tempo = 120;

        /// <summary>
        /// The Original lists shape the raw source samples and the Synthesize lists shape the
        /// extended result; the two Default lists take no part in sample generation here and are
        /// only copied. Each starts empty, which Clone relies on when it appends to a new section's
        /// lists.
        /// </summary>
        List<INode> _originalDefaultAmplitudeNodes = new List<INode>();

        List<INode> _originalAmplitudeNodes = new List<INode>();

        List<INode> _synthesizeDefaultAmplitudeNodes = new List<INode>();

        List<INode> _synthesizeAmplitudeNodes = new List<INode>();

        /// <summary>
        /// Starts as a fresh settings object; ConvertToSubpatch reads its fields directly, so it
        /// must be non-null when that runs.
        /// </summary>
        VibratoSettings _vibratoSettings = new VibratoSettings();

        /// <summary>
        /// Rebuilds a node list as new LineNode or CurveNode objects carrying only each source
        /// node's Abscissa and Ordinate, so edits to the copies do not touch the originals. Nodes
        /// of any other kind are dropped, and the LineNode test runs first, so an item matching
        /// both becomes a LineNode. A null list throws when the foreach starts.
        /// </summary>
        List<INode> CloneNodes(List<INode> nodes)
        {
            var resultNodes = new List<INode>();
            foreach (var item in nodes)
            {
                INode node = null;
                if (item is LineNode)
                {
                    node = new LineNode();
                }
                else if (item is CurveNode)
                {
                    node = new CurveNode();
                }

                if (node != null)
                {
                    node.Abscissa = item.Abscissa;
                    node.Ordinate = item.Ordinate;
                    resultNodes.Add(node);
                }
            }

            return resultNodes;
        }

        /// <summary>
        /// Returns a new PitchSection whose ranges, nodes, algorithms and vibrato settings are new
        /// objects and whose two files come from their own Clone methods. Scalars go through the
        /// initializer, which runs the property setters; values equal to the new object's defaults
        /// simply return early there.
        /// </summary>
        public PitchSection Clone()
        {
            // The loop range is rebuilt inline from Start and End, and a null loop range stays
            // null in the clone.
            var clone = new PitchSection
            {
                BasePitch = _basePitch,
                MinPitch = _minPitch,
                MaxPitch = _maxPitch,
                LoopRange = _loopRange != null ? new Range(_loopRange.Start, _loopRange.End) : null,
                Mode = _synthesizeMode,
                Name = _name,
                Number = _number,
                Quality = _encodeQuality,
                SynthesizeWavTime = _synthesizeWavTime,
                Tempo = _tempo,
            };

            // Only Head and Tail are copied into a new algorithm of the matching concrete type; a
            // null source algorithm leaves the clone's field as constructed, which is null for
            // Nxp, Ny5Plus and Ny6.
            if (_nxpEncodeAlgorithm != null)
            {
                clone.NxpEncodeAlgorithm = new NxpEncodeAlgorithm
                {
                    Head = _nxpEncodeAlgorithm.Head,
                    Tail = _nxpEncodeAlgorithm.Tail
                };
            }

            if (_ny5PlusEncodeAlgorithm != null)
            {
                clone.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm
                {
                    Head = _ny5PlusEncodeAlgorithm.Head,
                    Tail = _ny5PlusEncodeAlgorithm.Tail
                };
            }

            if (_ny6EncodeAlgorithm != null)
            {
                clone.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm
                {
                    Head = _ny6EncodeAlgorithm.Head,
                    Tail = _ny6EncodeAlgorithm.Tail
                };
            }

            // The new section already holds a default Ny7 algorithm from its field initializer, so
            // the else branch clears it to mirror a null source; without it the clone would gain
            // an algorithm this section lacks.
            if (_ny7EncodeAlgorithm != null)
            {
                clone.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm
                {
                    Head = _ny7EncodeAlgorithm.Head,
                    Tail = _ny7EncodeAlgorithm.Tail
                };
            }
            else
            {
                clone.Ny7EncodeAlgorithm = null;
            }

            // Each of the four loops follows the same rule as CloneNodes but uses the two-argument
            // constructors, skipping any node that is neither a LineNode nor a CurveNode; the
            // clone's lists start empty, so the kept nodes keep their order.
            foreach (var item in OriginalDefaultAmplitudeNodes)
            {
                INode node = null;
                var ln = item as LineNode;
                if (ln != null)
                {
                    node = new LineNode(ln.Abscissa, ln.Ordinate);
                }
                else
                {
                    var cn = item as CurveNode;
                    if (cn == null)
                    {
                        continue;
                    }
                    node = new CurveNode(cn.Abscissa, cn.Ordinate);
                }

                clone.OriginalDefaultAmplitudeNodes.Add(node);
            }

            foreach (var item in OriginalAmplitudeNodes)
            {
                INode node = null;
                var ln = item as LineNode;
                if (ln != null)
                {
                    node = new LineNode(ln.Abscissa, ln.Ordinate);
                }
                else
                {
                    var cn = item as CurveNode;
                    if (cn == null)
                    {
                        continue;
                    }
                    node = new CurveNode(cn.Abscissa, cn.Ordinate);
                }

                clone.OriginalAmplitudeNodes.Add(node);
            }

            foreach (var item in SynthesizeDefaultAmplitudeNodes)
            {
                INode node = null;
                var ln = item as LineNode;
                if (ln != null)
                {
                    node = new LineNode(ln.Abscissa, ln.Ordinate);
                }
                else
                {
                    var cn = item as CurveNode;
                    if (cn == null)
                    {
                        continue;
                    }
                    node = new CurveNode(cn.Abscissa, cn.Ordinate);
                }

                clone.SynthesizeDefaultAmplitudeNodes.Add(node);
            }

            foreach (var item in SynthesizeAmplitudeNodes)
            {
                INode node = null;
                var ln = item as LineNode;
                if (ln != null)
                {
                    node = new LineNode(ln.Abscissa, ln.Ordinate);
                }
                else
                {
                    var cn = item as CurveNode;
                    if (cn == null)
                    {
                        continue;
                    }
                    node = new CurveNode(cn.Abscissa, cn.Ordinate);
                }

                clone.SynthesizeAmplitudeNodes.Add(node);
            }

            // Ranges that are null here stay null in the clone, because its range fields start
            // null.
            if (_attackDecayRange != null)
            {
                clone.AttackDecayRange = new Range(_attackDecayRange.Start, _attackDecayRange.End);
            }

            if (_sustainRange != null)
            {
                clone.SustainRange = new Range(_sustainRange.Start,
                                               _sustainRange.End);
            }

            if (_releaseRange != null)
            {
                clone.ReleaseRange = new Range(_releaseRange.Start,
                                               _releaseRange.End);
            }

            // Replaces the clone's default settings with a new object holding the same four
            // values, read through Vibrato, which returns the field tested here.
            if (_vibratoSettings != null)
            {
                clone.Vibrato = new VibratoSettings
                {
                    Delay = Vibrato.Delay,
                    Depth = Vibrato.Depth,
                    Frequency = Vibrato.Frequency,
                    IsEnabled = Vibrato.IsEnabled
                };
            }

            // A null envelope or source file leaves the clone's file null, since those fields
            // start null.
            if (EnvFile != null)
            {
                clone.EnvFile = EnvFile.Clone();
            }

            if (SourceFile != null)
            {
                clone.SourceFile = SourceFile.Clone();
            }
            return clone;
        }

        /// <summary>
        /// Copies this section into a Subpatch. Ranges and the source wav are passed as the
        /// references this section holds, while the four node lists are rebuilt by CloneNodes and
        /// the algorithms are recreated below. Later node or algorithm edits made here therefore do
        /// not reach the subpatch through those objects. Vibrato is flattened into four separate
        /// values.
        /// </summary>
        public Subpatch ConvertToSubpatch()
        {
            var to = new Subpatch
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
                ReleaseRange = _releaseRange,
                SourceFile = _applyWavFile,
                SustainRange = _sustainRange,
                SynthesizeWavTime = _synthesizeWavTime,
                OriginalAmplitudeNodes = CloneNodes(_originalAmplitudeNodes),
                OriginalDefaultAmplitudeNodes = CloneNodes(_originalDefaultAmplitudeNodes),
                SynthesizeAmplitudeNodes = CloneNodes(_synthesizeAmplitudeNodes),
                SynthesizeDefaultAmplitudeNodes = CloneNodes(_synthesizeDefaultAmplitudeNodes),
                VibratoDelay = _vibratoSettings.Delay,
                VibratoDepth = _vibratoSettings.Depth,
                VibratoFrequency = _vibratoSettings.Frequency,
                VibratoEnabled = _vibratoSettings.IsEnabled
            };

            // Each algorithm is recreated with only Head and Tail, and a missing one is set to
            // null on the subpatch so the result matches this section whatever the subpatch
            // started with.
            if (_ny5PlusEncodeAlgorithm != null)
            {
                to.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                to.Ny5PlusEncodeAlgorithm.Head = _ny5PlusEncodeAlgorithm.Head;
                to.Ny5PlusEncodeAlgorithm.Tail = _ny5PlusEncodeAlgorithm.Tail;
            }
            else
            {
                to.Ny5PlusEncodeAlgorithm = null;
            }

            if (_ny6EncodeAlgorithm != null)
            {
                to.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                to.Ny6EncodeAlgorithm.Head = _ny6EncodeAlgorithm.Head;
                to.Ny6EncodeAlgorithm.Tail = _ny6EncodeAlgorithm.Tail;
            }
            else
            {
                to.Ny6EncodeAlgorithm = null;
            }

            if (_ny7EncodeAlgorithm != null)
            {
                to.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                to.Ny7EncodeAlgorithm.Head = _ny7EncodeAlgorithm.Head;
                to.Ny7EncodeAlgorithm.Tail = _ny7EncodeAlgorithm.Tail;
            }
            else
            {
                to.Ny7EncodeAlgorithm = null;
            }

            if (_nxpEncodeAlgorithm != null)
            {
                to.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                to.NxpEncodeAlgorithm.Head = _nxpEncodeAlgorithm.Head;
                to.NxpEncodeAlgorithm.Tail = _nxpEncodeAlgorithm.Tail;
            }
            else
            {
                to.NxpEncodeAlgorithm = null;
            }

            // Only the envelope file's path goes to the subpatch; with no envelope file the
            // subpatch's EnvFile keeps whatever Subpatch was constructed with.
            if (_applyEnvFile != null)
            {
                to.EnvFile = _applyEnvFile.FilePath;
            }

            return to;
        }

        /// <summary>
        /// Builds the synthesized samples in three stages: apply OriginalAmplitudeNodes to the
        /// source samples, arrange the result to the target length using the loop range, mode and
        /// sustain range, then apply SynthesizeAmplitudeNodes. Returns null when there is no source
        /// file or when either earlier stage yields null or an empty list, so callers must check
        /// for null.
        /// </summary>
        public List<int> GenerateSysthesizeSamples()
        {
            List<int> mergedSamples = null;
            if (_applyWavFile != null)
            {
                var fixedSamples = Utility.WavUtility.GenerateSamplesWithAmplitudeNodes(_applyWavFile.Samples, _originalAmplitudeNodes);

                if (fixedSamples != null && fixedSamples.Count > 0)
                {
                    // Converts milliseconds to a sample count, adding 0.5 before the cast so
                    // positive values round to nearest. For example, 4000 ms at 44100 Hz gives
                    // 176400.5, cast to 176400, and 1.5 ms at 22050 Hz gives 33.075 + 0.5 =
                    // 33.575, cast to 33.
                    int totalSamples = (int)((_synthesizeWavTime / 1000) * _applyWavFile.SampleRate + 0.5d);
                    var generatedSamples = Utility.WavUtility.GenerateSamplesBySynthesizeSettings(fixedSamples, _loopRange, _synthesizeMode, _sustainRange, totalSamples);

                    if (generatedSamples != null && generatedSamples.Count > 0)
                    {
                        mergedSamples = Utility.WavUtility.GenerateSamplesWithAmplitudeNodes(generatedSamples, _synthesizeAmplitudeNodes);
                    }
                }
            }

            return mergedSamples;
        }

        /// <summary>
        /// This property is subpatch file name.
        /// </summary>
        [System.ComponentModel.Category("General")]
        [System.ComponentModel.Description("This property modify name.")]
        [System.ComponentModel.Browsable(false)]
        public string Name
        {
            // Returns early on an equal string so an unchanged name raises no notification;
            // Browsable(false) keeps it out of a PropertyGrid despite its category and
            // description.
            set
            {
                if (_name == value)
                {
                    return;
                }
                _name = value;
                RaisePropertyChanged("Name");
            }
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Unlike most setters here, Number and Tempo raise no PropertyChanged, so bindings that
        /// already read them do not see later changes.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int Number
        {
            set
            {
                _number = value;
            }
            get
            {
                return _number;
            }
        }

        /// <summary>
        /// The pitch setters, like the other value-checked setters, notify only when the stored
        /// value actually changes.
        /// </summary>
        [System.ComponentModel.Category("Pitch")]
        [System.ComponentModel.DisplayName("Base Pitch")]
        [System.ComponentModel.Description("This property modify base pitch.")]
        public int BasePitch
        {
            set
            {
                if (_basePitch == value)
                {
                    return;
                }
                _basePitch = value;
                RaisePropertyChanged("BasePitch");
            }
            get
            {
                return _basePitch;
            }
        }

        [System.ComponentModel.Category("Pitch")]
        [System.ComponentModel.DisplayName("Min Pitch")]
        [System.ComponentModel.Description("This property modify min pitch.")]
        public int MinPitch
        {
            set
            {
                if (_minPitch == value)
                {
                    return;
                }
                _minPitch = value;
                RaisePropertyChanged("MinPitch");
            }
            get
            {
                return _minPitch;
            }
        }

        [System.ComponentModel.Category("Pitch")]
        [System.ComponentModel.DisplayName("Max Pitch")]
        [System.ComponentModel.Description("This property modify max pitch.")]
        public int MaxPitch
        {
            set
            {
                if (_maxPitch == value)
                {
                    return;
                }
                _maxPitch = value;
                RaisePropertyChanged("MaxPitch");
            }
            get
            {
                return _maxPitch;
            }
        }

        /// <summary>
        /// Compared by reference, so assigning a different WavFile with identical contents still
        /// notifies, while reassigning the same object does not, even if its contents changed.
        /// </summary>
        [System.ComponentModel.Category("Audio")]
        [System.ComponentModel.DisplayName("Source File")]
        [System.ComponentModel.Description("This property modify apply audio file.")]
        public WavFile SourceFile
        {
            set
            {
                if (ReferenceEquals(_applyWavFile, value))
                {
                    return;
                }
                _applyWavFile = value;
                RaisePropertyChanged("SourceFile");
            }
            get
            {
                return _applyWavFile;
            }
        }

        [System.ComponentModel.Category("Envelope")]
        [System.ComponentModel.DisplayName("Env File")]
        [System.ComponentModel.Description("This property modify apply envelope file.")]
        public AdsrEnvFile EnvFile
        {
            set
            {
                if (ReferenceEquals(_applyEnvFile, value))
                {
                    return;
                }
                _applyEnvFile = value;
                RaisePropertyChanged("EnvFile");
            }
            get
            {
                return _applyEnvFile;
            }
        }

        [System.ComponentModel.Category("Audio")]
        [System.ComponentModel.DisplayName("Quality")]
        [System.ComponentModel.Description("This property modify quality.")]
        public EncodeQuality Quality
        {
            set
            {
                if (_encodeQuality == value)
                {
                    return;
                }
                _encodeQuality = value;
                RaisePropertyChanged("Quality");
            }
            get
            {
                return _encodeQuality;
            }
        }

        /// <summary>
        /// Skips only when the old and new values are both non-null and Equals reports them equal;
        /// assigning null always stores and notifies, even when the field is already null. The
        /// other three algorithm setters follow the same rule.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public IEncodeAlgorithm Ny5PlusEncodeAlgorithm
        {
            set
            {
                if (value != null && _ny5PlusEncodeAlgorithm != null
                    && _ny5PlusEncodeAlgorithm.Equals(value))
                {
                    return;
                }
                _ny5PlusEncodeAlgorithm = value;
                RaisePropertyChanged("Ny5PlusEncodeAlgorithm");
            }
            get
            {
                return _ny5PlusEncodeAlgorithm;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public IEncodeAlgorithm Ny6EncodeAlgorithm
        {
            set
            {
                if (value != null && _ny6EncodeAlgorithm != null
                    && _ny6EncodeAlgorithm.Equals(value))
                {
                    return;
                }
                _ny6EncodeAlgorithm = value;
                RaisePropertyChanged("Ny6EncodeAlgorithm");
            }
            get
            {
                return _ny6EncodeAlgorithm;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public IEncodeAlgorithm Ny7EncodeAlgorithm
        {
            set
            {
                if (value != null && _ny7EncodeAlgorithm != null
                    && _ny7EncodeAlgorithm.Equals(value) == true)
                {
                    return;
                }
                _ny7EncodeAlgorithm = value;
                RaisePropertyChanged("Ny7EncodeAlgorithm");
            }
            get
            {
                return _ny7EncodeAlgorithm;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public IEncodeAlgorithm NxpEncodeAlgorithm
        {
            set
            {
                if (value != null && _nxpEncodeAlgorithm != null
                    && _nxpEncodeAlgorithm.Equals(value))
                {
                    return;
                }
                _nxpEncodeAlgorithm = value;
                RaisePropertyChanged("NxpEncodeAlgorithm");
            }
            get
            {
                return _nxpEncodeAlgorithm;
            }
        }

        [System.ComponentModel.Category("Synthesize")]
        [System.ComponentModel.DisplayName("Mode")]
        [System.ComponentModel.Description("This property modify mode.")]
        public SynthesizeMode Mode
        {
            set
            {
                if (_synthesizeMode == value)
                {
                    return;
                }
                _synthesizeMode = value;
                RaisePropertyChanged("Mode");
            }
            get
            {
                return _synthesizeMode;
            }
        }

        /// <summary>
        /// Values of zero or below are ignored without any notice. For example, setting -5 after
        /// the default leaves 4000.
        /// </summary>
        [System.ComponentModel.Category("Synthesize")]
        [System.ComponentModel.DisplayName("Synthesize Time (ms)")]
        [System.ComponentModel.Description("This property modify synthesize time.")]
        public double SynthesizeWavTime
        {
            set
            {
                if (_synthesizeWavTime == value || value <= 0d)
                {
                    return;
                }
                _synthesizeWavTime = value;
                RaisePropertyChanged("SynthesizeWavTime");
            }
            get
            {
                return _synthesizeWavTime;
            }
        }

        /// <summary>
        /// The range setters compare by reference, so changing Start or End on the held object
        /// raises nothing here; only assigning a different Range instance notifies.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Range LoopRange
        {
            set
            {
                if (ReferenceEquals(_loopRange, value))
                {
                    return;
                }
                _loopRange = value;
                RaisePropertyChanged("LoopRange");
            }
            get
            {
                return _loopRange;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public Range AttackDecayRange
        {
            set
            {
                if (ReferenceEquals(_attackDecayRange, value))
                {
                    return;
                }
                _attackDecayRange = value;
                RaisePropertyChanged("AttackDecayRange");
            }
            get
            {
                return _attackDecayRange;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public Range SustainRange
        {
            set
            {
                if (ReferenceEquals(_sustainRange, value))
                {
                    return;
                }
                _sustainRange = value;
                RaisePropertyChanged("SustainRange");
            }
            get
            {
                return _sustainRange;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public Range ReleaseRange
        {
            set
            {
                if (ReferenceEquals(_releaseRange, value))
                {
                    return;
                }
                _releaseRange = value;
                RaisePropertyChanged("ReleaseRange");
            }
            get
            {
                return _releaseRange;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public int Tempo
        {
            set
            {
                _tempo = value;
            }
            get
            {
                return _tempo;
            }
        }

        /// <summary>
        /// The node-list setters always store and notify, with no equality check; adding to or
        /// removing from the held List raises nothing, so this class does not announce in-place
        /// edits.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public List<INode> OriginalDefaultAmplitudeNodes
        {
            set
            {
                _originalDefaultAmplitudeNodes = value;
                RaisePropertyChanged("OriginalDefaultAmplitudeNodes");
            }
            get
            {
                return _originalDefaultAmplitudeNodes;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public List<INode> OriginalAmplitudeNodes
        {
            set
            {
                _originalAmplitudeNodes = value;
                RaisePropertyChanged("OriginalAmplitudeNodes");
            }
            get
            {
                return _originalAmplitudeNodes;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public List<INode> SynthesizeDefaultAmplitudeNodes
        {
            set
            {
                _synthesizeDefaultAmplitudeNodes = value;
                RaisePropertyChanged("SynthesizeDefaultAmplitudeNodes");
            }
            get
            {
                return _synthesizeDefaultAmplitudeNodes;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public List<INode> SynthesizeAmplitudeNodes
        {
            set
            {
                _synthesizeAmplitudeNodes = value;
                RaisePropertyChanged("SynthesizeAmplitudeNodes");
            }
            get
            {
                return _synthesizeAmplitudeNodes;
            }
        }

        /// <summary>
        /// Compared by reference like the ranges; Clone and ConvertToSubpatch read whichever object
        /// is held when they run.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public VibratoSettings Vibrato
        {
            set
            {
                if (ReferenceEquals(_vibratoSettings, value))
                {
                    return;
                }
                _vibratoSettings = value;
                RaisePropertyChanged("Vibrato");
            }
            get
            {
                return _vibratoSettings;
            }
        }
    }
}
