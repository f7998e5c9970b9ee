/*
 * Describes one sampled sound: a source wav file, base pitch, encode quality, per-target encode
 * algorithms, loop and envelope ranges, and amplitude envelopes for the original and the
 * synthesized samples. Clone returns a copy with new ranges, algorithm objects and nodes and a
 * cloned source file. ConvertToSubpatch moves the same settings into a Subpatch, rebuilding nodes
 * and algorithms but passing the range and wav-file objects as they are. GenerateSysthesizeSamples
 * shapes the source samples with the original envelope, fits them to the synthesize time, then
 * shapes the result with the synthesize envelope.
 */
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Q_Midi
{
    [Serializable]
    public class Timbre : GalaSoft.MvvmLight.ObservableObject
    {
        private string _name = string.Empty;
        private int _number;
        private int _basePitch;
        private WavFile _applyWavFile;
        private EncodeQuality _encodeQuality;
        /// <summary>
        /// One encode algorithm per target; only the Ny7 one is created up front, and the other
        /// three stay null until set.
        /// </summary>
        private IEncodeAlgorithm _ny5PlusEncodeAlgorithm;
        private IEncodeAlgorithm _ny6EncodeAlgorithm;
        private IEncodeAlgorithm _ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
        private IEncodeAlgorithm _nxpEncodeAlgorithm;
        private SynthesizeMode _synthesizeMode;
        /// <summary>
        /// Length in milliseconds of the synthesized output, 4000 by default; the setter keeps it
        /// positive.
        /// </summary>
        private double _synthesizeWavTime = 4000;
        /// <summary>
        /// Ranges are reference objects and may be null; Clone checks each one for null before
        /// copying it.
        /// </summary>
        private Range _loopRange;
        private Range _attackDecayRange;
        private Range _sustainRange;
        private Range _releaseRange;
        /// <summary>
        /// The Original lists shape the source samples and the Synthesize lists shape the generated
        /// output in GenerateSysthesizeSamples, while the Default lists are only copied and are not
        /// used by that method. All four start empty, so the copy loops see no null list unless a
        /// setter assigns one.
        /// </summary>
        private List<INode> _originalDefaultAmplitudeNodes = new List<INode>();
        private List<INode> _originalAmplitudeNodes = new List<INode>();
        private List<INode> _synthesizeDefaultAmplitudeNodes = new List<INode>();
        private List<INode> _synthesizeAmplitudeNodes = new List<INode>();

        /// <summary>
        /// Relies on the field initializers: empty node lists, a Ny7 algorithm and a 4000 ms
        /// synthesize time; every other field starts null or zero.
        /// </summary>
        public Timbre() { }

        /// <summary>
        /// Copies a node list by creating a fresh node of the same kind and setting its two
        /// coordinates; nodes that are neither LineNode nor CurveNode are dropped, so
        /// [LineNode(0,1), another kind, CurveNode(5,0.5)] yields two nodes.
        /// </summary>
        private List<INode> CloneNodes(List<INode> nodes)
        {
            List<INode> cloneNodes = new List<INode>();
            foreach (var node in nodes)
            {
                INode nodeClone = null;
                if (node is LineNode)
                {
                    nodeClone = new LineNode();
                }
                else if (node is CurveNode)
                {
                    nodeClone = new CurveNode();
                }

                if (nodeClone != null)
                {
                    // Only Abscissa and Ordinate are carried over to the new node.
                    nodeClone.Abscissa = node.Abscissa;
                    nodeClone.Ordinate = node.Ordinate;
                    cloneNodes.Add(nodeClone);
                }
            }
            return cloneNodes;
        }

        /// <summary>
        /// Returns a new Timbre whose ranges, encode algorithms and amplitude nodes are fresh
        /// objects, so changing them on the copy does not touch this instance.
        /// </summary>
        public Timbre Clone()
        {
            // Value fields are copied in the initializer; LoopRange gets a new Range with the same
            // Start and End, and a null loop range stays null.
            Timbre tim = new Timbre()
            {
                BasePitch = _basePitch,
                LoopRange = _loopRange != null ? new Range(_loopRange.Start, _loopRange.End) : null,
                Mode = _synthesizeMode,
                Name = _name,
                Number = _number,
                Quality = _encodeQuality,
                SynthesizeWavTime = _synthesizeWavTime,
            };
            // Each algorithm copy is a new instance of the concrete type for its slot, with only
            // Head and Tail carried over; a slot that is null here is skipped.
            if (_nxpEncodeAlgorithm != null)
            {
                tim.NxpEncodeAlgorithm = new NxpEncodeAlgorithm()
                {
                    Head = _nxpEncodeAlgorithm.Head,
                    Tail = _nxpEncodeAlgorithm.Tail,
                };
            }
            if (_ny5PlusEncodeAlgorithm != null)
            {
                tim.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm()
                {
                    Head = _ny5PlusEncodeAlgorithm.Head,
                    Tail = _ny5PlusEncodeAlgorithm.Tail,
                };
            }
            if (_ny6EncodeAlgorithm != null)
            {
                tim.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm()
                {
                    Head = _ny6EncodeAlgorithm.Head,
                    Tail = _ny6EncodeAlgorithm.Tail,
                };
            }
            // The new Timbre already holds its own Ny7 algorithm from the field initializer, so
            // when this instance's Ny7 slot is null the clone keeps that fresh default instead of
            // null.
            if (_ny7EncodeAlgorithm != null)
            {
                tim.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm()
                {
                    Head = _ny7EncodeAlgorithm.Head,
                    Tail = _ny7EncodeAlgorithm.Tail,
                };
            }

            // Each node list is rebuilt with the coordinate constructors and appended to the
            // clone's lists, which already exist from the field initializers; kinds other than
            // LineNode and CurveNode are skipped, as in CloneNodes.
            foreach (var node in OriginalDefaultAmplitudeNodes)
            {
                INode n = null;
                if (node is LineNode linenode)
                {
                    n = new LineNode(linenode.Abscissa, linenode.Ordinate);
                }
                else if (node is CurveNode curvenode)
                {
                    n = new CurveNode(curvenode.Abscissa, curvenode.Ordinate);
                }
                else
                {
                    continue;
                }
                tim.OriginalDefaultAmplitudeNodes.Add(n);
            }
            foreach (var node in OriginalAmplitudeNodes)
            {
                INode n = null;
                if (node is LineNode linenode)
                {
                    n = new LineNode(linenode.Abscissa, linenode.Ordinate);
                }
                else if (node is CurveNode curvenode)
                {
                    n = new CurveNode(curvenode.Abscissa, curvenode.Ordinate);
                }
                else
                {
                    continue;
                }
                tim.OriginalAmplitudeNodes.Add(n);
            }

            foreach (var node in SynthesizeDefaultAmplitudeNodes)
            {
                INode n = null;
                if (node is LineNode linenode)
                {
                    n = new LineNode(linenode.Abscissa, linenode.Ordinate);
                }
                else if (node is CurveNode curvenode)
                {
                    n = new CurveNode(curvenode.Abscissa, curvenode.Ordinate);
                }
                else
                {
                    continue;
                }
                tim.SynthesizeDefaultAmplitudeNodes.Add(n);
            }
            foreach (var node in SynthesizeAmplitudeNodes)
            {
                INode n = null;
                if (node is LineNode linenode)
                {
                    n = new LineNode(linenode.Abscissa, linenode.Ordinate);
                }
                else if (node is CurveNode curvenode)
                {
                    n = new CurveNode(curvenode.Abscissa, curvenode.Ordinate);
                }
                else
                {
                    continue;
                }
                tim.SynthesizeAmplitudeNodes.Add(n);
            }

            // Envelope ranges get new Range objects only when set; otherwise the clone's field
            // keeps its null default.
            if (_attackDecayRange != null)
            {
                tim.AttackDecayRange = new Range(_attackDecayRange.Start, _attackDecayRange.End);
            }
            if (_sustainRange != null)
            {
                tim.SustainRange = new Range(_sustainRange.Start, _sustainRange.End);
            }
            if (_releaseRange != null)
            {
                tim.ReleaseRange = new Range(_releaseRange.Start, _releaseRange.End);
            }

            // The null-conditional call leaves SourceFile null when no file is applied.
            tim.SourceFile = SourceFile?.Clone();
            return tim;
        }

        /// <summary>
        /// Produces a Subpatch with the same settings; unlike Clone, it does not clone the source
        /// file.
        /// </summary>
        public Subpatch ConvertToSubpatch()
        {
            // Ranges and SourceFile are passed as this timbre's own objects rather than rebuilt as
            // in Clone, while the four node lists go through CloneNodes.
            Subpatch subpatch = new Subpatch()
            {
                AttackDecayRange = _attackDecayRange,
                BasePitch = _basePitch, LoopRange = _loopRange,
                Mode = _synthesizeMode,
                Name = _name, Number = _number,
                Quality = _encodeQuality,
                ReleaseRange = _releaseRange,
                SourceFile = _applyWavFile,
                SustainRange = _sustainRange,
                SynthesizeWavTime = _synthesizeWavTime,
                OriginalAmplitudeNodes = CloneNodes(_originalAmplitudeNodes),
                OriginalDefaultAmplitudeNodes = CloneNodes(_originalDefaultAmplitudeNodes),
                SynthesizeAmplitudeNodes = CloneNodes(_synthesizeAmplitudeNodes),
                SynthesizeDefaultAmplitudeNodes = CloneNodes(_synthesizeDefaultAmplitudeNodes),
            };
            // Each non-null algorithm becomes a new instance carrying Head and Tail; a null slot
            // is assigned null explicitly instead of being left at whatever the Subpatch starts
            // with.
            if (_ny5PlusEncodeAlgorithm != null)
            {
                subpatch.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                subpatch.Ny5PlusEncodeAlgorithm.Head = _ny5PlusEncodeAlgorithm.Head;
                subpatch.Ny5PlusEncodeAlgorithm.Tail = _ny5PlusEncodeAlgorithm.Tail;
            }
            else
            {
                subpatch.Ny5PlusEncodeAlgorithm = null;
            }
            if (_ny6EncodeAlgorithm != null)
            {
                subpatch.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                subpatch.Ny6EncodeAlgorithm.Head = _ny6EncodeAlgorithm.Head;
                subpatch.Ny6EncodeAlgorithm.Tail = _ny6EncodeAlgorithm.Tail;
            }
            else
            {
                subpatch.Ny6EncodeAlgorithm = null;
            }
            if (_ny7EncodeAlgorithm != null)
            {
                subpatch.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                subpatch.Ny7EncodeAlgorithm.Head = _ny7EncodeAlgorithm.Head;
                subpatch.Ny7EncodeAlgorithm.Tail = _ny7EncodeAlgorithm.Tail;
            }
            else
            {
                subpatch.Ny7EncodeAlgorithm = null;
            }
            if (_nxpEncodeAlgorithm != null)
            {
                subpatch.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                subpatch.NxpEncodeAlgorithm.Head = _nxpEncodeAlgorithm.Head;
                subpatch.NxpEncodeAlgorithm.Tail = _nxpEncodeAlgorithm.Tail;
            }
            else
            {
                subpatch.NxpEncodeAlgorithm = null;
            }
            return subpatch;
        }

        /// <summary>
        /// Returns null when no source file is applied or when either processing step yields null
        /// or no samples; otherwise it returns the samples after both envelopes.
        /// </summary>
        public List<int> GenerateSysthesizeSamples()
        {
            List<int> synthesizeWavSamples = null;
            // The source file is read only through its Samples and SampleRate; with no file
            // applied, WavUtility is never called.
            if (_applyWavFile != null)
            {
                List<int> samples = _applyWavFile.Samples;
                // First pass: the source samples shaped by the original amplitude envelope.
                var originalSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(samples, _originalAmplitudeNodes);
                // An empty first-pass result ends the method here, so the synthesize step never
                // runs on zero samples.
                if (originalSamples != null && originalSamples.Count > 0)
                {
                    // Converts the synthesize time from milliseconds to a sample count, rounding
                    // to nearest by adding 0.5 before truncation; for example, 333 ms at 22050 Hz
                    // gives 7342.65 + 0.5 = 7343.15, so 7343 samples, and the default 4000 ms at
                    // 16000 Hz gives 64000.
                    int synthesizeSamplesCount = (int)((_synthesizeWavTime / 1000d * _applyWavFile.SampleRate) + 0.5);

                    // Second pass fits the shaped samples to that count using the loop range,
                    // synthesize mode and sustain range.
                    List<int> synthesizeSamples = WavUtility.GenerateSamplesBySynthesizeSettings(originalSamples, _loopRange, _synthesizeMode, _sustainRange, synthesizeSamplesCount);
                    if (synthesizeSamples != null && synthesizeSamples.Count > 0)
                    {
                        // Third pass applies the synthesize amplitude envelope to the fitted
                        // samples.
                        synthesizeWavSamples = WavUtility.GenerateSamplesWithAmplitudeNodes(synthesizeSamples, _synthesizeAmplitudeNodes);
                    }
                }
            }
            return synthesizeWavSamples;
        }

        /// <summary>
        /// This property gets and sets name.
        /// </summary>
        [Category("General")]
        [Description("This property modify name.")]
        [Browsable(false)]
        public string Name
        {
            get { return _name; }
            // Name and Number set their fields without raising PropertyChanged, so bound views are
            // not told when they change.
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// This property gets and sets number.
        /// </summary>
        [Browsable(false)]
        public int Number
        {
            get { return _number; }
            set
            {
                _number = value;
            }
        }

        /// <summary>
        /// This property gets and sets base pitch.
        /// </summary>
        [Category("Pitch")]
        [DisplayName("Base Pitch")]
        [Description("This property modify base pitch.")]
        public int BasePitch
        {
            get { return _basePitch; }
            set
            {
                if (_basePitch == value)
                {
                    return;
                }
                _basePitch = value;
                RaisePropertyChanged("BasePitch");
            }
        }

        /// <summary>
        /// This property gets and sets applied wav file.
        /// </summary>
        [Category("Audio")]
        [DisplayName("Source File")]
        [Description("This property modify apply audio file.")]
        public WavFile SourceFile
        {
            get { return _applyWavFile; }
            set
            {
                if (_applyWavFile == value)
                {
                    return;
                }
                _applyWavFile = value;
                RaisePropertyChanged("SourceFile");
            }
        }

        /// <summary>
        /// This property gets and sets quality.
        /// </summary>
        [Category("Audio")]
        [DisplayName("Quality")]
        [Description("This property modify quality.")]
        public EncodeQuality Quality
        {
            get { return _encodeQuality; }
            set
            {
                if (_encodeQuality == value)
                {
                    return;
                }
                _encodeQuality = value;
                RaisePropertyChanged("Quality");
            }
        }

        /// <summary>
        /// This property gets and sets encode algorithm.
        /// </summary>
        [Browsable(false)]
        public IEncodeAlgorithm Ny5PlusEncodeAlgorithm
        {
            get { return _ny5PlusEncodeAlgorithm; }
            set
            {
                // Static object.Equals tolerates null on either side, so clearing an already-null
                // slot raises nothing; whether two distinct algorithm objects count as equal
                // depends on their own Equals.
                if (Equals(_ny5PlusEncodeAlgorithm, value))
                {
                    return;
                }
                _ny5PlusEncodeAlgorithm = value;
                RaisePropertyChanged("Ny5PlusEncodeAlgorithm");
            }
        }

        /// <summary>
        /// This property gets and sets encode algorithm.
        /// </summary>
        [Browsable(false)]
        public IEncodeAlgorithm Ny6EncodeAlgorithm
        {
            get { return _ny6EncodeAlgorithm; }
            set
            {
                if (Equals(_ny6EncodeAlgorithm, value))
                {
                    return;
                }
                _ny6EncodeAlgorithm = value;
                RaisePropertyChanged("Ny6EncodeAlgorithm");
            }
        }

        /// <summary>
        /// This property gets and sets encode algorithm.
        /// </summary>
        [Browsable(false)]
        public IEncodeAlgorithm Ny7EncodeAlgorithm
        {
            get { return _ny7EncodeAlgorithm; }
            set
            {
                if (Equals(_ny7EncodeAlgorithm, value))
                {
                    return;
                }
                _ny7EncodeAlgorithm = value;
                RaisePropertyChanged("Ny7EncodeAlgorithm");
            }
        }

        /// <summary>
        /// This property gets and sets encode algorithm.
        /// </summary>
        [Browsable(false)]
        public IEncodeAlgorithm NxpEncodeAlgorithm
        {
            get { return _nxpEncodeAlgorithm; }
            set
            {
                if (Equals(_nxpEncodeAlgorithm, value))
                {
                    return;
                }
                _nxpEncodeAlgorithm = value;
                RaisePropertyChanged("NxpEncodeAlgorithm");
            }
        }

        /// <summary>
        /// This property gets and sets mode.
        /// </summary>
        [Category("Synthesize")]
        [DisplayName("Mode")]
        [Description("This property modify mode.")]
        public SynthesizeMode Mode
        {
            get { return _synthesizeMode; }
            set
            {
                // Changing the mode only stores the value; samples change only when
                // GenerateSysthesizeSamples is called again.
                if (_synthesizeMode == value)
                {
                    return;
                }
                _synthesizeMode = value;
                RaisePropertyChanged("Mode");
            }
        }

        /// <summary>
        /// This property gets and sets synthesize time.
        /// </summary>
        [Category("Synthesize")]
        [DisplayName("Synthesize Time (ms)")]
        [Description("This property modify synthesize time.")]
        public double SynthesizeWavTime
        {
            get { return _synthesizeWavTime; }
            set
            {
                // Zero and negative times are ignored and the previous value is kept, which keeps
                // the sample count computed in GenerateSysthesizeSamples from going negative for a
                // positive sample rate.
                if (_synthesizeWavTime == value
                    || value <= 0)
                {
                    return;
                }
                _synthesizeWavTime = value;
                RaisePropertyChanged("SynthesizeWavTime");
            }
        }

        /// <summary>
        /// This property gets and sets loop range.
        /// </summary>
        [Browsable(false)]
        public Range LoopRange
        {
            get { return _loopRange; }
            set
            {
                // Assigning the same Range object again raises nothing.
                if (_loopRange == value)
                {
                    return;
                }
                _loopRange = value;
                RaisePropertyChanged("LoopRange");
            }
        }

        /// <summary>
        /// This property gets and sets attack decay range.
        /// </summary>
        [Browsable(false)]
        public Range AttackDecayRange
        {
            get { return _attackDecayRange; }
            set
            {
                if (_attackDecayRange == value)
                {
                    return;
                }
                _attackDecayRange = value;
                RaisePropertyChanged("AttackDecayRange");
            }
        }

        /// <summary>
        /// This property gets and sets sustain range.
        /// </summary>
        [Browsable(false)]
        public Range SustainRange
        {
            get { return _sustainRange; }
            set
            {
                if (_sustainRange == value)
                {
                    return;
                }
                _sustainRange = value;
                RaisePropertyChanged("SustainRange");
            }
        }

        /// <summary>
        /// This property gets and sets release range.
        /// </summary>
        [Browsable(false)]
        public Range ReleaseRange
        {
            get { return _releaseRange; }
            set
            {
                if (_releaseRange == value)
                {
                    return;
                }
                _releaseRange = value;
                RaisePropertyChanged("ReleaseRange");
            }
        }

        /// <summary>
        /// This property gets and sets original default amplitude nodes.
        /// </summary>
        [Browsable(false)]
        public List<INode> OriginalDefaultAmplitudeNodes
        {
            get { return _originalDefaultAmplitudeNodes; }
            set
            {
                // The node-list setters store the list itself and always raise PropertyChanged;
                // editing a list's contents in place raises nothing, since List<T> has no change
                // events.
                _originalDefaultAmplitudeNodes = value;
                RaisePropertyChanged("OriginalDefaultAmplitudeNodes");
            }
        }

        /// <summary>
        /// This property gets and sets original amplitude nodes.
        /// </summary>
        [Browsable(false)]
        public List<INode> OriginalAmplitudeNodes
        {
            get { return _originalAmplitudeNodes; }
            set
            {
                _originalAmplitudeNodes = value;
                RaisePropertyChanged("OriginalAmplitudeNodes");
            }
        }

        /// <summary>
        /// This property gets and sets synthesize default amplitude nodes.
        /// </summary>
        [Browsable(false)]
        public List<INode> SynthesizeDefaultAmplitudeNodes
        {
            get { return _synthesizeDefaultAmplitudeNodes; }
            set
            {
                _synthesizeDefaultAmplitudeNodes = value;
                RaisePropertyChanged("SynthesizeDefaultAmplitudeNodes");
            }
        }

        /// <summary>
        /// This property gets and sets synthesize amplitude nodes.
        /// </summary>
        [Browsable(false)]
        public List<INode> SynthesizeAmplitudeNodes
        {
            get { return _synthesizeAmplitudeNodes; }
            set
            {
                _synthesizeAmplitudeNodes = value;
                RaisePropertyChanged("SynthesizeAmplitudeNodes");
            }
        }
    }
}
