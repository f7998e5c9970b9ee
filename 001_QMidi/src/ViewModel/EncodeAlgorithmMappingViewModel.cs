/*
 * Converts a user's choice of target formats into a dictionary of source-to-target
 * encode-algorithm objects. Each format pair is handled as a "head + tail" string. The constructor
 * and Initialize fill every family's target choice list from the target family, preselect a
 * default at a per-target index, record which source families are present and size the window from
 * them. The Apply flags single out one source family. On OK, ExecuteOk passes that family's filled
 * pair slots and their chosen targets through GetEncodeAlgorithm and stores the resulting objects
 * in MappingEncodeAlgorithms, while Cancel leaves that result null. Initialize writes most fields
 * without raising change notifications, so a view bound before the call keeps showing the earlier
 * values.
 */
namespace Q_Midi.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Windows;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;

    /// <summary>
    /// EncodeAlgorithm mapping view model
    /// </summary>
    public class EncodeAlgorithmMappingViewModel : ViewModelBase
    {
        /// <summary>
        /// Result of the last confirmation, keyed by source algorithm with the target algorithm as
        /// value. It is null until OK runs, Cancel sets it back to null, and ExecuteOk also leaves
        /// it null when no Apply flag is set.
        /// </summary>
        private Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> _mappingEncodeAlgorithms;               
        /// <summary>
        /// Outline of a right-pointing arrow drawn between the source and target columns; built
        /// once in the constructor.
        /// </summary>
        private ObservableCollection<Point> _polygonPoints;
        /// <summary>
        /// Target family whose formats fill every choice list. It is NY7 until Initialize replaces
        /// it, so the constructor's default selections are built for NY7. AddMapping resolves
        /// targets against whatever value is current when OK runs.
        /// </summary>
        private IcSeries _targetIcSeries = IcSeries.NY7;

        /// <summary>
        /// Families for which InitializeContent creates sub view models, in this order; NY5Plus has
        /// no branch there, so listing it adds nothing.
        /// </summary>
        private List<IcSeries> _originIcSeries = new List<IcSeries> { IcSeries.NY6, IcSeries.NY7, IcSeries.NX1 };

        /// <summary>
        /// Per-target index of the preselected target option. With target NX1, index 1 selects the
        /// second of its four options, the M_LAW head with PCM tail; with NY6 or NY7, index 1 also
        /// selects the second entry of their lists.
        /// </summary>
        private int _nx1DefaultEncodeAlgorithmIndex = 1;
        /// <summary>
        /// Left at 0 because the NY5Plus target list holds only the single MDPCM entry; a larger
        /// index would fail the Count guards and leave every selection empty.
        /// </summary>
        private int _ny5PlusDefaultEncodeAlgorithmIndex;
        private int _ny6DefaultEncodeAlgorithmIndex = 1;
        private int _ny7DefaultEncodeAlgorithmIndex = 1;

        /// <summary>
        /// Enable marks a source family as present, which shows its group and adds its height to
        /// the window. Apply marks the single family whose pairs ExecuteOk converts.
        /// </summary>
        private bool _enableNy5Plus;
        private bool _applyNy5Plus;
        
        // Ny5Plus encode algorithm
        private List<string> _ny5PlusEncodeAlgorithms;
        /// <summary>
        /// Source-side pair slots for NY5Plus; the constructor fills only slot 2, and that is the
        /// slot ExecuteOk reads for this family.
        /// </summary>
        private string _ny5PlusEncodeAlgorithmPair1 = string.Empty;
        private string _ny5PlusEncodeAlgorithmPair2 = string.Empty;
        private string _ny5PlusEncodeAlgorithmPair3 = string.Empty;
        private string _ny5PlusEncodeAlgorithmPair4 = string.Empty;
        /// <summary>
        /// Target options offered to the NY5Plus rows. They are filled from the target family's
        /// formats, not from NY5Plus's own.
        /// </summary>
        private ObservableCollection<string> _ny5PlusEncodeMappingAlgorithms;
        /// <summary>
        /// Chosen target for each slot, matched by number with the pair slot of the same number;
        /// only slot 2 receives a default.
        /// </summary>
        private string _ny5PlusEncodeMappingAlgorithm1 = string.Empty;
        private string _ny5PlusEncodeMappingAlgorithm2 = string.Empty;
        private string _ny5PlusEncodeMappingAlgorithm3 = string.Empty;
        private string _ny5PlusEncodeMappingAlgorithm4 = string.Empty;

        private bool _enableNy6;
        private bool _applyNy6;
        
        //Ny6 encode algorithm
        private List<string> _ny6EncodeAlgorithms;
        /// <summary>
        /// Source-side pair slots for NY6; the constructor fills slots 1, 2 and 4 with the three
        /// NY6 pairs in list order, and ExecuteOk reads those same three numbers.
        /// </summary>
        private string _ny6EncodeAlgorithmPair1 = string.Empty;
        private string _ny6EncodeAlgorithmPair2 = string.Empty;
        private string _ny6EncodeAlgorithmPair3 = string.Empty;
        private string _ny6EncodeAlgorithmPair4 = string.Empty;
        /// <summary>
        /// Target options for the NY6 rows, a separate collection holding the same strings as the
        /// other families' option lists.
        /// </summary>
        private ObservableCollection<string> _ny6EncodeMappingAlgorithms;
        /// <summary>
        /// Chosen targets for the NY6 slots; slots 1, 2 and 4 receive the default and pair with the
        /// source slots of the same number.
        /// </summary>
        private string _ny6EncodeMappingAlgorithm1 = string.Empty;
        private string _ny6EncodeMappingAlgorithm2 = string.Empty;
        private string _ny6EncodeMappingAlgorithm3 = string.Empty;
        private string _ny6EncodeMappingAlgorithm4 = string.Empty;

        /// <summary>
        /// NY7 starts enabled and applied, matching the NY7 default target. A dialog that never
        /// went through Initialize therefore converts the NY7 pairs on OK.
        /// </summary>
        private bool _enableNy7 = true;
        private bool _applyNy7 = true;

        //Ny7 encode algorithm
        private List<string> _ny7EncodeAlgorithms;
        /// <summary>
        /// Both NY7 source slots are filled by the constructor, with the DPCM pair in slot 1 and
        /// the PCM pair in slot 2.
        /// </summary>
        private string _ny7EncodeAlgorithmPair1 = string.Empty;
        private string _ny7EncodeAlgorithmPair2 = string.Empty;
        private ObservableCollection<string> _ny7EncodeMappingAlgorithms;
        private string _ny7EncodeMappingAlgorithm1 = string.Empty;
        private string _ny7EncodeMappingAlgorithm2 = string.Empty;

        /// <summary>
        /// Enabled by InitializeEncodeMappingGroup only when NX1 appears in the source list.
        /// </summary>
        private bool _enableNx1;
        private bool _applyNx1;

        //NX1 encode algorithm
        private List<string> _nx1EncodeAlgorithms;
        /// <summary>
        /// Source-side pair slots for NX1. The constructor fills slots 5, 6, 9 and 10 with the four
        /// NX1 pairs in list order, and ExecuteOk reads exactly those four.
        /// </summary>
        private string _nx1EncodeAlgorithmPair1 = string.Empty;
        private string _nx1EncodeAlgorithmPair2 = string.Empty;
        private string _nx1EncodeAlgorithmPair3 = string.Empty;
        private string _nx1EncodeAlgorithmPair4 = string.Empty;
        private string _nx1EncodeAlgorithmPair5 = string.Empty;
        private string _nx1EncodeAlgorithmPair6 = string.Empty;
        private string _nx1EncodeAlgorithmPair7 = string.Empty;
        private string _nx1EncodeAlgorithmPair8 = string.Empty;
        private string _nx1EncodeAlgorithmPair9 = string.Empty;
        private string _nx1EncodeAlgorithmPair10 = string.Empty;
        private string _nx1EncodeAlgorithmPair11 = string.Empty;
        private ObservableCollection<string> _nx1EncodeMappingAlgorithms;
        /// <summary>
        /// Chosen targets for the NX1 slots; slots 5, 6, 9 and 10 receive the default index's
        /// entry.
        /// </summary>
        private string _nx1EncodeMappingAlgorithm1 = string.Empty;
        private string _nx1EncodeMappingAlgorithm2 = string.Empty;
        private string _nx1EncodeMappingAlgorithm3 = string.Empty;
        private string _nx1EncodeMappingAlgorithm4 = string.Empty;
        private string _nx1EncodeMappingAlgorithm5 = string.Empty;
        private string _nx1EncodeMappingAlgorithm6 = string.Empty;
        private string _nx1EncodeMappingAlgorithm7 = string.Empty;
        private string _nx1EncodeMappingAlgorithm8 = string.Empty;
        private string _nx1EncodeMappingAlgorithm9 = string.Empty;
        private string _nx1EncodeMappingAlgorithm10 = string.Empty;
        private string _nx1EncodeMappingAlgorithm11 = string.Empty;

        /// <summary>
        /// Commands are created on first access and then reused, so every binding sees the same
        /// instance.
        /// </summary>
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        /// <summary>
        /// Group view models built by InitializeContent, one per family in _originIcSeries.
        /// </summary>
        private ObservableCollection<IEncodeAlgorithmViewModel> _encodeAlgorithmGroups = new ObservableCollection<IEncodeAlgorithmViewModel>();
        /// <summary>
        /// Kept so each group's change handler can switch the other groups off.
        /// </summary>
        private Nx1EncodeAlgorithmViewModel nx1Vm;
        private Ny6EncodeAlgorithmViewModel ny6Vm;
        private Ny7EncodeAlgorithmViewModel ny7Vm;

        /// <summary>
        /// Starting height; AdjustWindowHeight replaces it with 96 plus the heights of the enabled
        /// groups.
        /// </summary>
        private double _windowHeight = 540;
        /// <summary>
        /// Heights added per enabled family. With all four enabled the window becomes 96 + 86 + 140
        /// + 110 + 140 = 572.
        /// </summary>
        private double _nx1GroupBoxHeight = 140;
        private double _ny5PlusGroupBoxHeight = 86;
        private double _ny6GroupBoxHeight = 140;
        private double _ny7GroupBoxHeight = 110;

        /// <summary>
        /// Builds the source pair labels, seeds the source slots, draws the arrow and preselects
        /// targets for the default NY7 target. The target-selection branches repeat the logic of
        /// InitializeEncodeMappingGroup with the index written out per family.
        /// </summary>
        public EncodeAlgorithmMappingViewModel()
        {
            // init ny5Plus encode algorithms
            _ny5PlusEncodeAlgorithms = new List<string>();
            // NY5Plus offers one literal label rather than an enum description.
            _ny5PlusEncodeAlgorithms.Add("MDPCM");

            // init ny6 encode algorithms
            _ny6EncodeAlgorithms = new List<string>();
            // ADPCM is literal text here, and GetEncodeAlgorithm recognises this exact word. It
            // maps it to ADPCM5 for NX1, NY5Plus and NY6 and to DPCM for NY7 instead of looking it
            // up by description.
            string head = "ADPCM";
            string tail = string.Empty;
            // Descriptions come from the enum's DescriptionAttribute, so they must round-trip
            // through DescriptionToEnum when OK converts the strings back.
            tail = EnumToDescription(EncodeAlgorithm.PCM);
            // The " + " separator is what GetHeadEncodeAlgorithmString and
            // GetTailEncodeAlgorithmString split on; a label built with any other separator would
            // not split into head and tail.
            _ny6EncodeAlgorithms.Add(head + " + " + head);
            _ny6EncodeAlgorithms.Add(head + " + " + tail);
            _ny6EncodeAlgorithms.Add(tail + " + " + tail);

            // init ny7 encode algorithms
            _ny7EncodeAlgorithms = new List<string>();
            // NY7 pairs use the DPCM description instead of the ADPCM literal, so both halves go
            // through DescriptionToEnum on OK.
            head = EnumToDescription(EncodeAlgorithm.DPCM);
            tail = EnumToDescription(EncodeAlgorithm.PCM);
            _ny7EncodeAlgorithms.Add(head + " + " + head);
            _ny7EncodeAlgorithms.Add(tail + " + " + tail);

            // init nx1 encode algorithms
            _nx1EncodeAlgorithms = new List<string>();
            // NX1 has four pairs; their order decides which source slot each lands in below.
            head = EnumToDescription(EncodeAlgorithm.M_LAW);
            tail = EnumToDescription(EncodeAlgorithm.PCM);
            // The eight-bit PCM variant gets its own pair, the last of the four.
            string tail2 = EnumToDescription(EncodeAlgorithm.PCM8);
            _nx1EncodeAlgorithms.Add(head + " + " + head);
            _nx1EncodeAlgorithms.Add(head + " + " + tail);
            _nx1EncodeAlgorithms.Add(tail + " + " + tail);
            _nx1EncodeAlgorithms.Add(tail2 + " + " + tail2);

            // Seeds only the slot numbers ExecuteOk reads. For example, NX1 slot 5 gets the M_LAW
            // pair and slot 10 the PCM8 pair.
            _ny5PlusEncodeAlgorithmPair2 = _ny5PlusEncodeAlgorithms[0];
            _ny6EncodeAlgorithmPair1 = _ny6EncodeAlgorithms[0];
            _ny6EncodeAlgorithmPair2 = _ny6EncodeAlgorithms[1];
            _ny6EncodeAlgorithmPair4 = _ny6EncodeAlgorithms[2];
            _ny7EncodeAlgorithmPair1 = _ny7EncodeAlgorithms[0];
            _ny7EncodeAlgorithmPair2 = _ny7EncodeAlgorithms[1];
            _nx1EncodeAlgorithmPair5 = _nx1EncodeAlgorithms[0];
            _nx1EncodeAlgorithmPair6 = _nx1EncodeAlgorithms[1];
            _nx1EncodeAlgorithmPair9 = _nx1EncodeAlgorithms[2];
            _nx1EncodeAlgorithmPair10 = _nx1EncodeAlgorithms[3];

            // Arrow 32 wide and 18 tall: a shaft from y 6 to 12 running to x 20, then a head
            // widening to the full height and meeting at the tip (32, 9). The first point is
            // repeated to close the outline.
            _polygonPoints = new ObservableCollection<Point>
            {
                new Point(0, 6),
                new Point(20, 6),
                new Point(20, 0),
                new Point(32, 9),
                new Point(20, 18),
                new Point(20, 12),
                new Point(0, 12),
                new Point(0, 6)
            };

            // Target options for the default NY7 target: the DPCM pair, then the PCM pair.
            List<string> encodeAlgorithms = GetMappingEncodeAlgorithms(_targetIcSeries);
            _nx1EncodeMappingAlgorithms = new ObservableCollection<string>();
            // Each family gets its own collection so that each combo box binds to a separate
            // instance, even though the contents are identical.
            foreach (string encodeAlgorithm in encodeAlgorithms)
            {
                _nx1EncodeMappingAlgorithms.Add(encodeAlgorithm);
            }

            _ny5PlusEncodeMappingAlgorithms = new ObservableCollection<string>();
            foreach (string encodeAlgorithm in encodeAlgorithms)
            {
                _ny5PlusEncodeMappingAlgorithms.Add(encodeAlgorithm);
            }

            _ny6EncodeMappingAlgorithms = new ObservableCollection<string>();
            foreach (string encodeAlgorithm in encodeAlgorithms)
            {
                _ny6EncodeMappingAlgorithms.Add(encodeAlgorithm);
            }

            _ny7EncodeMappingAlgorithms = new ObservableCollection<string>();
            foreach (string encodeAlgorithm in encodeAlgorithms)
            {
                _ny7EncodeMappingAlgorithms.Add(encodeAlgorithm);
            }

            // Picks the default index for the current target and applies it to every family's
            // filled slots. The Count guard skips a family whose list is shorter than the index
            // needs; with index 1 a list must hold at least two entries.
            if (_targetIcSeries == IcSeries.NX1)
            {
                // For an NX1 target every list has four entries, so index 1 always passes this
                // check.
                if (_nx1EncodeMappingAlgorithms.Count >= _nx1DefaultEncodeAlgorithmIndex + 1)
                {
                    _nx1EncodeMappingAlgorithm5 = _nx1EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm6 = _nx1EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm9 = _nx1EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm10 = _nx1EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                }

                if (_ny5PlusEncodeMappingAlgorithms.Count >= _nx1DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny5PlusEncodeMappingAlgorithm2 = _ny5PlusEncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                }

                if (_ny6EncodeMappingAlgorithms.Count >= _nx1DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny6EncodeMappingAlgorithm1 = _ny6EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm2 = _ny6EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm4 = _ny6EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                }
                
                if (_ny7EncodeMappingAlgorithms.Count >= _nx1DefaultEncodeAlgorithmIndex + 1)
                { 
                    _ny7EncodeMappingAlgorithm1 = _ny7EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                    _ny7EncodeMappingAlgorithm2 = _ny7EncodeMappingAlgorithms[_nx1DefaultEncodeAlgorithmIndex];
                }
            }
            else if (_targetIcSeries == IcSeries.NY5Plus)
            {
                // For an NY5Plus target, index 0 selects the only entry, MDPCM, for every family.
                if (_nx1EncodeMappingAlgorithms.Count >= _ny5PlusDefaultEncodeAlgorithmIndex + 1)
                {
                    _nx1EncodeMappingAlgorithm5 = _nx1EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm6 = _nx1EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm9 = _nx1EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm10 = _nx1EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                }

                if (_ny5PlusEncodeMappingAlgorithms.Count >= _ny5PlusDefaultEncodeAlgorithmIndex + 1)
                {
                    _ny5PlusEncodeMappingAlgorithm2 = _ny5PlusEncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                }

                if (_ny6EncodeMappingAlgorithms.Count >= _ny5PlusDefaultEncodeAlgorithmIndex + 1)
                {
                    _ny6EncodeMappingAlgorithm1 = _ny6EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm2 = _ny6EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm4 = _ny6EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                }

                if (_ny7EncodeMappingAlgorithms.Count >= _ny5PlusDefaultEncodeAlgorithmIndex + 1)
                {
                    _ny7EncodeMappingAlgorithm1 = _ny7EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                    _ny7EncodeMappingAlgorithm2 = _ny7EncodeMappingAlgorithms[_ny5PlusDefaultEncodeAlgorithmIndex];
                }
            }
            else if (_targetIcSeries == IcSeries.NY6)
            {
                // For an NY6 target, index 1 selects the ADPCM head with PCM tail.
                if (_nx1EncodeMappingAlgorithms.Count >= _ny6DefaultEncodeAlgorithmIndex + 1)
                {
                    _nx1EncodeMappingAlgorithm5 = _nx1EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm6 = _nx1EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm9 = _nx1EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm10 = _nx1EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                }

                if (_ny5PlusEncodeMappingAlgorithms.Count >= _ny6DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny5PlusEncodeMappingAlgorithm2 = _ny5PlusEncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                }

                if (_ny6EncodeMappingAlgorithms.Count >= _ny6DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny6EncodeMappingAlgorithm1 = _ny6EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm2 = _ny6EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm4 = _ny6EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                }

                if (_ny7EncodeMappingAlgorithms.Count >= _ny6DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny7EncodeMappingAlgorithm1 = _ny7EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                    _ny7EncodeMappingAlgorithm2 = _ny7EncodeMappingAlgorithms[_ny6DefaultEncodeAlgorithmIndex];
                }
            }
            else if (_targetIcSeries == IcSeries.NY7)
            {
                // This is the branch taken at construction: index 1 selects the second NY7 option,
                // the PCM pair, for every family.
                if (_nx1EncodeMappingAlgorithms.Count >= _ny7DefaultEncodeAlgorithmIndex + 1)
                {
                    _nx1EncodeMappingAlgorithm5 = _nx1EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm6 = _nx1EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm9 = _nx1EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                    _nx1EncodeMappingAlgorithm10 = _nx1EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                }

                if (_ny5PlusEncodeMappingAlgorithms.Count >= _ny7DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny5PlusEncodeMappingAlgorithm2 = _ny5PlusEncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                }

                if (_ny6EncodeMappingAlgorithms.Count >= _ny7DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny6EncodeMappingAlgorithm1 = _ny6EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm2 = _ny6EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                    _ny6EncodeMappingAlgorithm4 = _ny6EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                }

                if (_ny7EncodeMappingAlgorithms.Count >= _ny7DefaultEncodeAlgorithmIndex + 1)
                {
                    _ny7EncodeMappingAlgorithm1 = _ny7EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                    _ny7EncodeMappingAlgorithm2 = _ny7EncodeMappingAlgorithms[_ny7DefaultEncodeAlgorithmIndex];
                }
            }
        }

        /// <summary>
        /// Initialize encode algorithm mapping
        /// </summary>
        public void Initialize(List<IcSeries> sourceIcSeries, IcSeries targetIcSeries)
        {
            // Rebuilds target lists, defaults, Enable flags and window height first, then makes
            // the first listed family the applied one. With an empty list the Apply flags keep
            // their earlier values, which after construction means NY7 stays applied.
            InitializeEncodeMappingGroup(sourceIcSeries, targetIcSeries);
            if (sourceIcSeries.Count > 0)
            {
                IcSeries icSeries = sourceIcSeries[0];
                // The fields are written directly, bypassing the setters' exclusion logic, so each
                // branch sets all four flags explicitly to leave exactly one true.
                if (icSeries == IcSeries.NX1)
                {
                    _applyNx1 = true;
                    _applyNy5Plus = false;
                    _applyNy6 = false;
                    _applyNy7 = false;
                }
                else if (icSeries == IcSeries.NY5Plus)
                {
                    _applyNx1 = false;
                    _applyNy5Plus = true;
                    _applyNy6 = false;
                    _applyNy7 = false;
                }
                else if (icSeries == IcSeries.NY6)
                {
                    _applyNx1 = false;
                    _applyNy5Plus = false;
                    _applyNy6 = true;
                    _applyNy7 = false;
                }
                else if (icSeries == IcSeries.NY7)
                {
                    _applyNx1 = false;
                    _applyNy5Plus = false;
                    _applyNy6 = false;
                    _applyNy7 = true;
                }
            }
        }

        /// <summary>
        /// Initialize encode algorithm mapping
        /// </summary>
        public void Initialize(List<IcSeries> sourceIcSeries, IcSeries targetIcSeries, IcSeries currentIcSeries)
        {
            // Same rebuild as the other overload, but this one prefers currentIcSeries as the
            // applied family.
            InitializeEncodeMappingGroup(sourceIcSeries, targetIcSeries);
            // For example, with sources [NY6, NX1], current NX1 applies NX1, while current NY7 is
            // not in the list and falls back to NY6.
            if (sourceIcSeries.Contains(currentIcSeries))
            {
                if (currentIcSeries == IcSeries.NX1)
                {
                    _applyNx1 = true;
                    _applyNy5Plus = false;
                    _applyNy6 = false;
                    _applyNy7 = false;
                }
                else if (currentIcSeries == IcSeries.NY5Plus)
                {
                    _applyNx1 = false;
                    _applyNy5Plus = true;
                    _applyNy6 = false;
                    _applyNy7 = false;
                }
                else if (currentIcSeries == IcSeries.NY6)
                {
                    _applyNx1 = false;
                    _applyNy5Plus = false;
                    _applyNy6 = true;
                    _applyNy7 = false;
                }
                else if (currentIcSeries == IcSeries.NY7)
                {
                    _applyNx1 = false;
                    _applyNy5Plus = false;
                    _applyNy6 = false;
                    _applyNy7 = true;
                }
            }
            else
            {
                // Fallback identical to the two-argument overload; an empty list again leaves the
                // Apply flags unchanged.
                if (sourceIcSeries.Count > 0)
                {
                    IcSeries icSeries = sourceIcSeries[0];
                    if (icSeries == IcSeries.NX1)
                    {
                        _applyNx1 = true;
                        _applyNy5Plus = false;
                        _applyNy6 = false;
                        _applyNy7 = false;
                    }
                    else if (icSeries == IcSeries.NY5Plus)
                    {
                        _applyNx1 = false;
                        _applyNy5Plus = true;
                        _applyNy6 = false;
                        _applyNy7 = false;
                    }
                    else if (icSeries == IcSeries.NY6)
                    {
                        _applyNx1 = false;
                        _applyNy5Plus = false;
                        _applyNy6 = true;
                        _applyNy7 = false;
                    }
                    else if (icSeries == IcSeries.NY7)
                    {
                        _applyNx1 = false;
                        _applyNy5Plus = false;
                        _applyNy6 = false;
                        _applyNy7 = true;
                    }
                }
            }
        }

        /// <summary>
        /// Encode algorithm mapping result
        /// </summary>
        public Dictionary<IEncodeAlgorithm, IEncodeAlgorithm> MappingEncodeAlgorithms
        {
            get
            {
                // ExecuteOk assigns a new dictionary on every confirmation, so a reference read
                // after an earlier OK is not changed by a later one.
                return _mappingEncodeAlgorithms;
            }
        }

        /// <summary>
        /// Ok command
        /// </summary>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                // The command parameter is expected to be the dialog's window; ExecuteOk tolerates
                // null by skipping the close.
                if (_ok == null)
                {
                    _ok = new RelayCommand<Window>(this.ExecuteOk);
                }

                return _ok;
            }
        }

        /// <summary>
        /// Cancel command
        /// </summary>
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                // Same lazy creation as the OK command; Cancel never touches the selections, only
                // the result and the window.
                if (_cancel == null)
                {
                    _cancel = new RelayCommand<Window>(this.ExecuteCancel);
                }

                return _cancel;
            }
        }

        /// <summary>
        /// Polygon points
        /// </summary>
        public ObservableCollection<Point> PolygonPoints
        {
            get
            {
                return _polygonPoints;
            }

            set
            {
                // Reference comparison, so assigning an equal but different collection still
                // replaces it and notifies.
                if (_polygonPoints == value)
                {
                    return;
                }

                _polygonPoints = value;
                RaisePropertyChanged("PolygonPoints");
            }
        }

        /// <summary>
        /// Target IC series
        /// </summary>
        public IcSeries TargetIcSeries
        {
            get
            {
                return _targetIcSeries;
            }

            set
            {
                // Setting this only stores and notifies; the option lists and defaults are rebuilt
                // only by Initialize, which writes the field directly.
                if (_targetIcSeries == value)
                {
                    return;
                }

                _targetIcSeries = value;
                RaisePropertyChanged("TargetIcSeries");
            }
        }

        /// <summary>
        /// Enable Ny5Plus
        /// </summary>
        public bool EnableNy5Plus
        {
            get
            {
                return _enableNy5Plus;
            }

            set
            {
                // The equality guard keeps the binding from receiving a change event when the
                // value did not change.
                if (_enableNy5Plus == value)
                {
                    return;
                }

                _enableNy5Plus = value;
                RaisePropertyChanged("EnableNy5Plus");
            }
        }

        /// <summary>
        /// Apply Ny5Plus
        /// </summary>
        public bool ApplyNy5Plus
        {
            get
            {
                return _applyNy5Plus;
            }

            set
            {
                // Returning early on an unchanged value also keeps the other three flags from
                // being rewritten.
                if (_applyNy5Plus == value)
                {
                    return;
                }

                _applyNy5Plus = value;
                RaisePropertyChanged("ApplyNy5Plus");

                // The other three flags are cleared when the new value is true and otherwise keep
                // their values, so choosing NY5Plus clears the rest. Writing their fields directly keeps the other setters'
                // own exclusion logic from running, and the three notifications follow so the view
                // catches up.
                _applyNx1 = _applyNx1 && !_applyNy5Plus;
                _applyNy6 = _applyNy6 && !_applyNy5Plus;
                _applyNy7 = _applyNy7 && !_applyNy5Plus;

                RaisePropertyChanged("ApplyNx1");
                RaisePropertyChanged("ApplyNy6");
                RaisePropertyChanged("ApplyNy7");
            }
        }

        /// <summary>
        /// Ny5Plus encode algorithm pair 1
        /// </summary>
        public string Ny5PlusEncodeAlgorithmPair1
        {
            get
            {
                return _ny5PlusEncodeAlgorithmPair1;
            }

            set
            {
                // The setter does not check the text against any list; any string the view
                // supplies is stored.
                if (_ny5PlusEncodeAlgorithmPair1 == value)
                {
                    return;
                }

                _ny5PlusEncodeAlgorithmPair1 = value;
                RaisePropertyChanged("Ny5PlusEncodeAlgorithmPair1");
            }
        }

        /// <summary>
        /// Ny5Plus encode algorithm pair 2
        /// </summary>
        public string Ny5PlusEncodeAlgorithmPair2
        {
            get
            {
                return _ny5PlusEncodeAlgorithmPair2;
            }

            set
            {
                // ExecuteOk reads this slot's field for NY5Plus, but GetEncodeAlgorithm ignores
                // the text for that family and always builds an ADPCM5 head with a PCM tail.
                if (_ny5PlusEncodeAlgorithmPair2 == value)
                {
                    return;
                }

                _ny5PlusEncodeAlgorithmPair2 = value;
                RaisePropertyChanged("Ny5PlusEncodeAlgorithmPair2");
            }
        }

        /// <summary>
        /// Ny5Plus encode algorithm pair 3
        /// </summary>
        public string Ny5PlusEncodeAlgorithmPair3
        {
            get
            {
                return _ny5PlusEncodeAlgorithmPair3;
            }

            set
            {
                if (_ny5PlusEncodeAlgorithmPair3 == value)
                {
                    return;
                }

                _ny5PlusEncodeAlgorithmPair3 = value;
                RaisePropertyChanged("Ny5PlusEncodeAlgorithmPair3");
            }
        }

        /// <summary>
        /// Ny5Plus encode algorithm pair 4
        /// </summary>
        public string Ny5PlusEncodeAlgorithmPair4
        {
            get
            {
                return _ny5PlusEncodeAlgorithmPair4;
            }

            set
            {
                if (_ny5PlusEncodeAlgorithmPair4 == value)
                {
                    return;
                }

                _ny5PlusEncodeAlgorithmPair4 = value;
                RaisePropertyChanged("Ny5PlusEncodeAlgorithmPair4");
            }
        }

        /// <summary>
        /// Ny5Plus encode mapping algorithms
        /// </summary>
        public ObservableCollection<string> Ny5PlusEncodeMappingAlgorithms
        {
            get
            {
                return _ny5PlusEncodeMappingAlgorithms;
            }

            set
            {
                // Replacing the collection is allowed, but InitializeEncodeMappingGroup refills
                // whichever instance is current, so it must not be null by then.
                if (_ny5PlusEncodeMappingAlgorithms == value)
                {
                    return;
                }

                _ny5PlusEncodeMappingAlgorithms = value;
                RaisePropertyChanged("Ny5PlusEncodeMappingAlgorithms");
            }
        }

        /// <summary>
        /// Ny5Plus encode mapping algorithm 1
        /// </summary>
        public string Ny5PlusEncodeMappingAlgorithm1
        {
            get
            {
                return _ny5PlusEncodeMappingAlgorithm1;
            }

            set
            {
                if (_ny5PlusEncodeMappingAlgorithm1 == value)
                {
                    return;
                }

                _ny5PlusEncodeMappingAlgorithm1 = value;
                RaisePropertyChanged("Ny5PlusEncodeMappingAlgorithm1");
            }
        }

        /// <summary>
        /// Ny5Plus encode mapping algorithm 2
        /// </summary>
        public string Ny5PlusEncodeMappingAlgorithm2
        {
            get
            {
                return _ny5PlusEncodeMappingAlgorithm2;
            }

            set
            {
                // The target choice ExecuteOk pairs with slot 2; it is converted using
                // _targetIcSeries, so with an NY5Plus target its text is ignored as well.
                if (_ny5PlusEncodeMappingAlgorithm2 == value)
                {
                    return;
                }

                _ny5PlusEncodeMappingAlgorithm2 = value;
                RaisePropertyChanged("Ny5PlusEncodeMappingAlgorithm2");
            }
        }

        /// <summary>
        /// Ny5Plus encode mapping algorithm 3
        /// </summary>
        public string Ny5PlusEncodeMappingAlgorithm3
        {
            get
            {
                return _ny5PlusEncodeMappingAlgorithm3;
            }

            set
            {
                if (_ny5PlusEncodeMappingAlgorithm3 == value)
                {
                    return;
                }

                _ny5PlusEncodeMappingAlgorithm3 = value;
                RaisePropertyChanged("Ny5PlusEncodeMappingAlgorithm3");
            }
        }

        /// <summary>
        /// Ny5Plus encode mapping algorithm 4
        /// </summary>
        public string Ny5PlusEncodeMappingAlgorithm4
        {
            get
            {
                return _ny5PlusEncodeMappingAlgorithm4;
            }

            set
            {
                if (_ny5PlusEncodeMappingAlgorithm4 == value)
                {
                    return;
                }

                _ny5PlusEncodeMappingAlgorithm4 = value;
                RaisePropertyChanged("Ny5PlusEncodeMappingAlgorithm4");
            }
        }

        /// <summary>
        /// Enable Ny6
        /// </summary>
        public bool EnableNy6
        {
            get
            {
                return _enableNy6;
            }

            set
            {
                // Only InitializeEncodeMappingGroup and the view write this; it does not touch the
                // Apply flags.
                if (_enableNy6 == value)
                {
                    return;
                }

                _enableNy6 = value;
                RaisePropertyChanged("EnableNy6");
            }
        }

        /// <summary>
        /// Apply Ny6
        /// </summary>
        public bool ApplyNy6
        {
            get
            {
                return _applyNy6;
            }

            set
            {
                if (_applyNy6 == value)
                {
                    return;
                }

                _applyNy6 = value;
                RaisePropertyChanged("ApplyNy6");

                // Same exclusion as the other Apply setters: NY6 on clears NX1, NY5Plus and NY7,
                // and the three notifications follow the field writes.
                _applyNx1 = _applyNx1 && !_applyNy6;
                _applyNy5Plus = _applyNy5Plus && !_applyNy6;
                _applyNy7 = _applyNy7 && !_applyNy6;

                RaisePropertyChanged("ApplyNx1");
                RaisePropertyChanged("ApplyNy5Plus");
                RaisePropertyChanged("ApplyNy7");
            }
        }

        /// <summary>
        /// Ny6 encode algorithm pair 1
        /// </summary>
        public string Ny6EncodeAlgorithmPair1
        {
            get
            {
                return _ny6EncodeAlgorithmPair1;
            }

            set
            {
                // Default is ADPCM + ADPCM, which GetEncodeAlgorithm turns into ADPCM5 for both
                // halves under NY6.
                if (_ny6EncodeAlgorithmPair1 == value)
                {
                    return;
                }

                _ny6EncodeAlgorithmPair1 = value;
                RaisePropertyChanged("Ny6EncodeAlgorithmPair1");
            }
        }

        /// <summary>
        /// Ny6 encode algorithm pair 2
        /// </summary>
        public string Ny6EncodeAlgorithmPair2
        {
            get
            {
                return _ny6EncodeAlgorithmPair2;
            }

            set
            {
                // Default is the ADPCM head with PCM tail: the literal head becomes ADPCM5, while
                // the tail is resolved through DescriptionToEnum.
                if (_ny6EncodeAlgorithmPair2 == value)
                {
                    return;
                }

                _ny6EncodeAlgorithmPair2 = value;
                RaisePropertyChanged("Ny6EncodeAlgorithmPair2");
            }
        }

        /// <summary>
        /// Ny6 encode algorithm pair 3
        /// </summary>
        public string Ny6EncodeAlgorithmPair3
        {
            get
            {
                return _ny6EncodeAlgorithmPair3;
            }

            set
            {
                if (_ny6EncodeAlgorithmPair3 == value)
                {
                    return;
                }

                _ny6EncodeAlgorithmPair3 = value;
                RaisePropertyChanged("Ny6EncodeAlgorithmPair3");
            }
        }

        /// <summary>
        /// Ny6 encode algorithm pair 4
        /// </summary>
        public string Ny6EncodeAlgorithmPair4
        {
            get
            {
                return _ny6EncodeAlgorithmPair4;
            }

            set
            {
                // Default is the PCM pair, whose halves both go through DescriptionToEnum.
                if (_ny6EncodeAlgorithmPair4 == value)
                {
                    return;
                }

                _ny6EncodeAlgorithmPair4 = value;
                RaisePropertyChanged("Ny6EncodeAlgorithmPair4");
            }
        }

        /// <summary>
        /// Ny6 encode mapping algorithms
        /// </summary>
        public ObservableCollection<string> Ny6EncodeMappingAlgorithms
        {
            get
            {
                return _ny6EncodeMappingAlgorithms;
            }

            set
            {
                // The same rule applies as for the NY5Plus options: the instance must exist when
                // Initialize refills it.
                if (_ny6EncodeMappingAlgorithms == value)
                {
                    return;
                }

                _ny6EncodeMappingAlgorithms = value;
                RaisePropertyChanged("Ny6EncodeMappingAlgorithms");
            }
        }

        /// <summary>
        /// Ny6 encode mapping algorithm 1
        /// </summary>
        public string Ny6EncodeMappingAlgorithm1
        {
            get
            {
                return _ny6EncodeMappingAlgorithm1;
            }

            set
            {
                // Paired with source slot 1 in ExecuteOk; holds text from the target family's
                // list, resolved against _targetIcSeries.
                if (_ny6EncodeMappingAlgorithm1 == value)
                {
                    return;
                }

                _ny6EncodeMappingAlgorithm1 = value;
                RaisePropertyChanged("Ny6EncodeMappingAlgorithm1");
            }
        }

        /// <summary>
        /// Ny6 encode mapping algorithm 2
        /// </summary>
        public string Ny6EncodeMappingAlgorithm2
        {
            get
            {
                return _ny6EncodeMappingAlgorithm2;
            }

            set
            {
                if (_ny6EncodeMappingAlgorithm2 == value)
                {
                    return;
                }

                _ny6EncodeMappingAlgorithm2 = value;
                RaisePropertyChanged("Ny6EncodeMappingAlgorithm2");
            }
        }

        /// <summary>
        /// Ny6 encode mapping algorithm 3
        /// </summary>
        public string Ny6EncodeMappingAlgorithm3
        {
            get
            {
                return _ny6EncodeMappingAlgorithm3;
            }

            set
            {
                if (_ny6EncodeMappingAlgorithm3 == value)
                {
                    return;
                }

                _ny6EncodeMappingAlgorithm3 = value;
                RaisePropertyChanged("Ny6EncodeMappingAlgorithm3");
            }
        }

        /// <summary>
        /// Ny6 encode mapping algorithm 4
        /// </summary>
        public string Ny6EncodeMappingAlgorithm4
        {
            get
            {
                return _ny6EncodeMappingAlgorithm4;
            }

            set
            {
                // Paired with source slot 4, the PCM pair, in ExecuteOk.
                if (_ny6EncodeMappingAlgorithm4 == value)
                {
                    return;
                }

                _ny6EncodeMappingAlgorithm4 = value;
                RaisePropertyChanged("Ny6EncodeMappingAlgorithm4");
            }
        }

        /// <summary>
        /// Enable Ny7
        /// </summary>
        public bool EnableNy7
        {
            get
            {
                return _enableNy7;
            }

            set
            {
                // True from construction, so the NY7 group is counted until Initialize resets
                // every Enable flag from the source list.
                if (_enableNy7 == value)
                {
                    return;
                }

                _enableNy7 = value;
                RaisePropertyChanged("EnableNy7");
            }
        }

        /// <summary>
        /// Apply Ny7
        /// </summary>
        public bool ApplyNy7
        {
            get
            {
                return _applyNy7;
            }

            set
            {
                if (_applyNy7 == value)
                {
                    return;
                }

                _applyNy7 = value;
                RaisePropertyChanged("ApplyNy7");

                // Choosing NY7 clears the other three flags. The NY5Plus flag reads the property
                // rather than the field, which returns the value just stored, so all three are
                // treated alike.
                _applyNx1 = _applyNx1 && !_applyNy7;
                _applyNy5Plus = _applyNy5Plus && !ApplyNy7;
                _applyNy6 = _applyNy6 && !_applyNy7;

                RaisePropertyChanged("ApplyNx1");
                RaisePropertyChanged("ApplyNy5Plus");
                RaisePropertyChanged("ApplyNy6");
            }
        }

        /// <summary>
        /// Ny7 encode algorithm pair 1
        /// </summary>
        public string Ny7EncodeAlgorithmPair1
        {
            get
            {
                return _ny7EncodeAlgorithmPair1;
            }

            set
            {
                // Default is the DPCM pair. Under NY7 a literal ADPCM half would also map to DPCM,
                // but this label uses the description text, which goes through DescriptionToEnum.
                if (_ny7EncodeAlgorithmPair1 == value)
                {
                    return;
                }

                _ny7EncodeAlgorithmPair1 = value;
                RaisePropertyChanged("Ny7EncodeAlgorithmPair1");
            }
        }

        /// <summary>
        /// Ny7 encode algorithm pair 2
        /// </summary>
        public string Ny7EncodeAlgorithmPair2
        {
            get
            {
                return _ny7EncodeAlgorithmPair2;
            }

            set
            {
                if (_ny7EncodeAlgorithmPair2 == value)
                {
                    return;
                }

                _ny7EncodeAlgorithmPair2 = value;
                RaisePropertyChanged("Ny7EncodeAlgorithmPair2");
            }
        }

        /// <summary>
        /// Ny7 encode mapping algorithms
        /// </summary>
        public ObservableCollection<string> Ny7EncodeMappingAlgorithms
        {
            get
            {
                return _ny7EncodeMappingAlgorithms;
            }

            set
            {
                // The same refill rule applies: Initialize clears and refills whatever instance is
                // set here.
                if (_ny7EncodeMappingAlgorithms == value)
                {
                    return;
                }

                _ny7EncodeMappingAlgorithms = value;
                RaisePropertyChanged("Ny7EncodeMappingAlgorithms");
            }
        }

        /// <summary>
        /// Ny7 encode mapping algorithm 1
        /// </summary>
        public string Ny7EncodeMappingAlgorithm1
        {
            get
            {
                return _ny7EncodeMappingAlgorithm1;
            }

            set
            {
                // Paired with source slot 1 in ExecuteOk; after construction it holds the second
                // NY7 option.
                if (_ny7EncodeMappingAlgorithm1 == value)
                {
                    return;
                }

                _ny7EncodeMappingAlgorithm1 = value;
                RaisePropertyChanged("Ny7EncodeMappingAlgorithm1");
            }
        }

        /// <summary>
        /// Ny7 encode mapping algorithm 2
        /// </summary>
        public string Ny7EncodeMappingAlgorithm2
        {
            get
            {
                return _ny7EncodeMappingAlgorithm2;
            }

            set
            {
                if (_ny7EncodeMappingAlgorithm2 == value)
                {
                    return;
                }

                _ny7EncodeMappingAlgorithm2 = value;
                RaisePropertyChanged("Ny7EncodeMappingAlgorithm2");
            }
        }

        /// <summary>
        /// Enable Nx1
        /// </summary>
        public bool EnableNx1
        {
            get
            {
                return _enableNx1;
            }

            set
            {
                // Set to true in InitializeEncodeMappingGroup when NX1 appears among the sources,
                // which adds 140 to the window height.
                if (_enableNx1 == value)
                {
                    return;
                }

                _enableNx1 = value;
                RaisePropertyChanged("EnableNx1");
            }
        }

        /// <summary>
        /// Apply Nx1
        /// </summary>
        public bool ApplyNx1 
        {
            get
            {
                return _applyNx1;
            }

            set
            {
                if (_applyNx1 == value)
                {
                    return;
                }

                _applyNx1 = value;
                RaisePropertyChanged("ApplyNx1");

                // Choosing NX1 clears NY5Plus, NY6 and NY7; ExecuteOk checks NX1 first, so it also
                // wins whenever several flags end up set.
                _applyNy5Plus = _applyNy5Plus && !_applyNx1;
                _applyNy6 = _applyNy6 && !_applyNx1;
                _applyNy7 = _applyNy7 && !_applyNx1;

                RaisePropertyChanged("ApplyNy5Plus");
                RaisePropertyChanged("ApplyNy6");
                RaisePropertyChanged("ApplyNy7");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 1
        /// </summary>
        public string Nx1EncodeAlgorithmPair1
        {
            get
            {
                return _nx1EncodeAlgorithmPair1;
            }

            set
            {
                // Slot 1 is not seeded by the constructor and stays empty unless the view writes
                // it.
                if (_nx1EncodeAlgorithmPair1 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair1 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair1");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 2
        /// </summary>
        public string Nx1EncodeAlgorithmPair2
        {
            get
            {
                return _nx1EncodeAlgorithmPair2;
            }

            set
            {
                if (_nx1EncodeAlgorithmPair2 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair2 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair2");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 3
        /// </summary>
        public string Nx1EncodeAlgorithmPair3
        {
            get
            {
                return _nx1EncodeAlgorithmPair3;
            }

            set
            {
                if (_nx1EncodeAlgorithmPair3 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair3 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair3");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 4
        /// </summary>
        public string Nx1EncodeAlgorithmPair4
        {
            get
            {
                return _nx1EncodeAlgorithmPair4;
            }

            set
            {
                if (_nx1EncodeAlgorithmPair4 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair4 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair4");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 5
        /// </summary>
        public string Nx1EncodeAlgorithmPair5
        {
            get
            {
                return _nx1EncodeAlgorithmPair5;
            }

            set
            {
                // Default is the M_LAW pair; ExecuteOk converts it together with
                // Nx1EncodeMappingAlgorithm5.
                if (_nx1EncodeAlgorithmPair5 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair5 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair5");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 6
        /// </summary>
        public string Nx1EncodeAlgorithmPair6
        {
            get
            {
                return _nx1EncodeAlgorithmPair6;
            }

            set
            {
                // Default is the M_LAW head with PCM tail, paired with Nx1EncodeMappingAlgorithm6.
                if (_nx1EncodeAlgorithmPair6 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair6 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair6");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 7
        /// </summary>
        public string Nx1EncodeAlgorithmPair7
        {
            get
            {
                return _nx1EncodeAlgorithmPair7;
            }

            set
            {
                if (_nx1EncodeAlgorithmPair7 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair7 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair7");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 8
        /// </summary>
        public string Nx1EncodeAlgorithmPair8
        {
            get
            {
                return _nx1EncodeAlgorithmPair8;
            }

            set
            {
                if (_nx1EncodeAlgorithmPair8 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair8 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair8");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 9
        /// </summary>
        public string Nx1EncodeAlgorithmPair9
        {
            get
            {
                return _nx1EncodeAlgorithmPair9;
            }

            set
            {
                // Default is the PCM pair, paired with Nx1EncodeMappingAlgorithm9.
                if (_nx1EncodeAlgorithmPair9 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair9 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair9");
            }
        }

        /// <summary>
        /// Nx1 encode algorithm pair 10
        /// </summary>
        public string Nx1EncodeAlgorithmPair10
        {
            get
            {
                return _nx1EncodeAlgorithmPair10;
            }

            set
            {
                // Default is the PCM8 pair, whose halves are both looked up by the PCM8
                // description; paired with Nx1EncodeMappingAlgorithm10.
                if (_nx1EncodeAlgorithmPair10 == value)
                {
                    return;
                }

                _nx1EncodeAlgorithmPair10 = value;
                RaisePropertyChanged("Nx1EncodeAlgorithmPair10");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithms
        /// </summary>
        public ObservableCollection<string> Nx1EncodeMappingAlgorithms
        {
            get
            {
                return _nx1EncodeMappingAlgorithms;
            }

            set
            {
                // The same refill rule as the other option lists applies:
                // InitializeEncodeMappingGroup clears and refills the current instance.
                if (_nx1EncodeMappingAlgorithms == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithms = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithms");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 1
        /// </summary>
        public string Nx1EncodeMappingAlgorithm1
        {
            get
            {
                return _nx1EncodeMappingAlgorithm1;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm1 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm1 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm1");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 2
        /// </summary>
        public string Nx1EncodeMappingAlgorithm2
        {
            get
            {
                return _nx1EncodeMappingAlgorithm2;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm2 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm2 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm2");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 3
        /// </summary>
        public string Nx1EncodeMappingAlgorithm3
        {
            get
            {
                return _nx1EncodeMappingAlgorithm3;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm3 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm3 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm3");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 4
        /// </summary>
        public string Nx1EncodeMappingAlgorithm4
        {
            get
            {
                return _nx1EncodeMappingAlgorithm4;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm4 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm4 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm4");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 5
        /// </summary>
        public string Nx1EncodeMappingAlgorithm5
        {
            get
            {
                return _nx1EncodeMappingAlgorithm5;
            }

            set
            {
                // One of the four NX1 targets that receive the default index's entry, here the one
                // paired with source slot 5.
                if (_nx1EncodeMappingAlgorithm5 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm5 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm5");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 6
        /// </summary>
        public string Nx1EncodeMappingAlgorithm6
        {
            get
            {
                return _nx1EncodeMappingAlgorithm6;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm6 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm6 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm6");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 7
        /// </summary>
        public string Nx1EncodeMappingAlgorithm7
        {
            get
            {
                return _nx1EncodeMappingAlgorithm7;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm7 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm7 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm7");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 8
        /// </summary>
        public string Nx1EncodeMappingAlgorithm8
        {
            get
            {
                return _nx1EncodeMappingAlgorithm8;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm8 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm8 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm8");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 9
        /// </summary>
        public string Nx1EncodeMappingAlgorithm9
        {
            get
            {
                return _nx1EncodeMappingAlgorithm9;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm9 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm9 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm9");
            }
        }

        /// <summary>
        /// Nx1 encode mapping algorithm 10
        /// </summary>
        public string Nx1EncodeMappingAlgorithm10
        {
            get
            {
                return _nx1EncodeMappingAlgorithm10;
            }

            set
            {
                if (_nx1EncodeMappingAlgorithm10 == value)
                {
                    return;
                }

                _nx1EncodeMappingAlgorithm10 = value;
                RaisePropertyChanged("Nx1EncodeMappingAlgorithm10");
            }
        }

        /// <summary>
        /// Get the encode algorithms that the given IC series can map to
        /// </summary>
        private List<string> GetMappingEncodeAlgorithms(IcSeries icSeries)
        {
            // Produces the same labels the constructor builds as source pairs, so a family's
            // target text matches its own source text. An unlisted family yields an empty list,
            // which makes every Count guard skip and leaves the selections untouched.
            List<string> encodeAlgorithms = new List<string>();
            string head = string.Empty;
            string tail = string.Empty;

            switch (icSeries)
            {
                case IcSeries.NX1:
                    head = EnumToDescription(EncodeAlgorithm.M_LAW);
                    tail = EnumToDescription(EncodeAlgorithm.PCM);
                    string tail2 = EnumToDescription(EncodeAlgorithm.PCM8);
                    encodeAlgorithms.Add(head + " + " + head);
                    encodeAlgorithms.Add(head + " + " + tail);
                    encodeAlgorithms.Add(tail + " + " + tail);
                    encodeAlgorithms.Add(tail2 + " + " + tail2);
                    break;
                case IcSeries.NY5Plus:
                    // The literal MDPCM label has no enum counterpart, which is harmless because
                    // GetEncodeAlgorithm never parses NY5Plus text.
                    encodeAlgorithms.Add("MDPCM");
                    break;
                case IcSeries.NY6:
                    // The ADPCM literal is used again so GetEncodeAlgorithm can map it per family
                    // instead of by description.
                    head = "ADPCM";
                    tail = EnumToDescription(EncodeAlgorithm.PCM);
                    encodeAlgorithms.Add(head + " + " + head);
                    encodeAlgorithms.Add(head + " + " + tail);
                    encodeAlgorithms.Add(tail + " + " + tail);
                    break;
                case IcSeries.NY7:
                    head = EnumToDescription(EncodeAlgorithm.DPCM);
                    tail = EnumToDescription(EncodeAlgorithm.PCM);
                    encodeAlgorithms.Add(head + " + " + head);
                    encodeAlgorithms.Add(tail + " + " + tail);
                    break;
            }

            return encodeAlgorithms;
        }

        /// <summary>
        /// Get the description of an enum value
        /// </summary>
        private string EnumToDescription(object value)
        {
            // Falls back to the member name when there is no DescriptionAttribute. Only
            // descriptions are searched on the way back, so such a name would not round-trip
            // through DescriptionToEnum.
            string description = string.Empty;
            // The field is found by the value's name. A value that is not a named member gives no
            // field, and the attribute lookup then throws; the callers here pass named members
            // only.
            DescriptionAttribute attribute = Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(DescriptionAttribute)) as DescriptionAttribute;
            if (attribute == null)
            {
                description = value.ToString();
            }
            else
            {
                description = attribute.Description;
            }

            return description;
        }

        /// <summary>
        /// Get the encode algorithm value with the given description
        /// </summary>
        private object DescriptionToEnum(object value)
        {
            // Scans the EncodeAlgorithm fields in declaration order and returns the first whose
            // DescriptionAttribute text equals the input exactly, case included.
            string description = value.ToString();
            bool found = false;
            object result = null;
            foreach (FieldInfo field in typeof(EncodeAlgorithm).GetFields())
            {
                DescriptionAttribute attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
                if (attribute != null && attribute.Description == description)
                {
                    result = field.GetValue(null);
                    found = true;
                    break;
                }
            }

            if (found)
            {
                return result;
            }

            // An unmatched description throws, and the exception travels out through
            // GetEncodeAlgorithm, AddMapping and ExecuteOk. The dictionary is then left partly
            // filled and the window stays open.
            throw new ArgumentException("Not found.", "Description");
        }

        /// <summary>
        /// Get the head part of an encode algorithm string
        /// </summary>
        private string GetHeadEncodeAlgorithmString(string encodeAlgorithmString)
        {
            string head = string.Empty;
            // Empty input returns empty without searching.
            if (encodeAlgorithmString != string.Empty)
            {
                // Splits at the first " + ". For "ADPCM + ADPCM" the index is 5 and the head is
                // "ADPCM"; a " / " separator is tried next, and text with neither separator is
                // returned whole.
                int index = encodeAlgorithmString.IndexOf(" + ");
                if (index != -1)
                {
                    head = encodeAlgorithmString.Substring(0, index);
                }
                else
                {
                    index = encodeAlgorithmString.IndexOf(" / ");
                    if (index != -1)
                    {
                        head = encodeAlgorithmString.Substring(0, index);
                    }
                    else
                    {
                        head = encodeAlgorithmString;
                    }
                }
            }

            return head;
        }

        /// <summary>
        /// Get the tail part of an encode algorithm string
        /// </summary>
        private string GetTailEncodeAlgorithmString(string encodeAlgorithmString)
        {
            string tail = string.Empty;
            if (encodeAlgorithmString != string.Empty)
            {
                // The tail starts three characters past the separator. For "ADPCM + ADPCM" (length
                // 13, index 5) it is Substring(8, 5), giving "ADPCM"; a single label such as
                // "MDPCM" yields itself as both head and tail.
                int index = encodeAlgorithmString.IndexOf(" + ");
                if (index != -1)
                {
                    tail = encodeAlgorithmString.Substring(index + 3, encodeAlgorithmString.Length - index - 3);
                }
                else
                {
                    index = encodeAlgorithmString.IndexOf(" / ");
                    if (index != -1)
                    {
                        tail = encodeAlgorithmString.Substring(index + 3, encodeAlgorithmString.Length - index - 3);
                    }
                    else
                    {
                        tail = encodeAlgorithmString;
                    }
                }
            }

            return tail;
        }

        /// <summary>
        /// Create the encode algorithm of an IC series from its string
        /// </summary>
        private IEncodeAlgorithm GetEncodeAlgorithm(IcSeries icSeries, string encodeAlgorithmString)
        {
            // Stays null for a family not listed here, and AddMapping then skips the whole pair.
            IEncodeAlgorithm encodeAlgorithm = null;
            if (icSeries == IcSeries.NX1)
            {
                // NX1 uses the NxpEncodeAlgorithm class; its halves are filled from the text below
                // like NY6 and NY7.
                encodeAlgorithm = new NxpEncodeAlgorithm();
            }
            else if (icSeries == IcSeries.NY5Plus)
            {
                // NY5Plus returns immediately with a fixed ADPCM5 head and PCM tail, whatever text
                // was chosen.
                encodeAlgorithm = new Ny5PlusEncodeAlgorithm { Head = EncodeAlgorithm.ADPCM5, Tail = EncodeAlgorithm.PCM };
                return encodeAlgorithm;
            }
            else if (icSeries == IcSeries.NY6)
            {
                encodeAlgorithm = new Ny6EncodeAlgorithm();
            }
            else if (icSeries == IcSeries.NY7)
            {
                encodeAlgorithm = new Ny7EncodeAlgorithm();
            }

            if (encodeAlgorithm != null)
            {
                string head = GetHeadEncodeAlgorithmString(encodeAlgorithmString);
                string tail = GetTailEncodeAlgorithmString(encodeAlgorithmString);

                // The literal ADPCM is mapped per family: ADPCM5 for NX1, NY5Plus and NY6, DPCM
                // for NY7. Any other text must be an exact enum description.
                if (head == "ADPCM")
                {
                    if (icSeries == IcSeries.NX1 || icSeries == IcSeries.NY5Plus || icSeries == IcSeries.NY6)
                    {
                        encodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                    }
                    else if (icSeries == IcSeries.NY7)
                    {
                        encodeAlgorithm.Head = EncodeAlgorithm.DPCM;
                    }
                }
                else
                {
                    // The cast is valid because DescriptionToEnum returns a boxed EncodeAlgorithm
                    // member or throws.
                    encodeAlgorithm.Head = (EncodeAlgorithm)DescriptionToEnum(head);
                }

                if (tail == "ADPCM")
                {
                    if (icSeries == IcSeries.NX1 || icSeries == IcSeries.NY5Plus || icSeries == IcSeries.NY6)
                    {
                        encodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
                    }
                    else if (icSeries == IcSeries.NY7)
                    {
                        encodeAlgorithm.Tail = EncodeAlgorithm.DPCM;
                    }
                }
                else
                {
                    // Tails follow the same rule as heads, so "ADPCM + PCM" under NY6 yields an
                    // ADPCM5 head and the tail whose description matches the PCM text.
                    encodeAlgorithm.Tail = (EncodeAlgorithm)DescriptionToEnum(tail);
                }
            }

            return encodeAlgorithm;
        }

        private void ExecuteOk(Window window)
        {
            // A new dictionary is built on every confirmation. Only the first set Apply flag is
            // converted, checked in the order NX1, NY5Plus, NY6, NY7.
            _mappingEncodeAlgorithms = new Dictionary<IEncodeAlgorithm, IEncodeAlgorithm>();
            if (_applyNx1)
            {
                // The slot numbers here must match those the constructor seeds; a slot holding a
                // pair but not listed here is not converted.
                AddMapping(IcSeries.NX1, _nx1EncodeAlgorithmPair5, _nx1EncodeMappingAlgorithm5);
                AddMapping(IcSeries.NX1, _nx1EncodeAlgorithmPair6, _nx1EncodeMappingAlgorithm6);
                AddMapping(IcSeries.NX1, _nx1EncodeAlgorithmPair9, _nx1EncodeMappingAlgorithm9);
                AddMapping(IcSeries.NX1, _nx1EncodeAlgorithmPair10, _nx1EncodeMappingAlgorithm10);
            }
            else if (_applyNy5Plus)
            {
                AddMapping(IcSeries.NY5Plus, _ny5PlusEncodeAlgorithmPair2, _ny5PlusEncodeMappingAlgorithm2);
            }
            else if (_applyNy6)
            {
                AddMapping(IcSeries.NY6, _ny6EncodeAlgorithmPair1, _ny6EncodeMappingAlgorithm1);
                AddMapping(IcSeries.NY6, _ny6EncodeAlgorithmPair2, _ny6EncodeMappingAlgorithm2);
                AddMapping(IcSeries.NY6, _ny6EncodeAlgorithmPair4, _ny6EncodeMappingAlgorithm4);
            }
            else if (_applyNy7)
            {
                AddMapping(IcSeries.NY7, _ny7EncodeAlgorithmPair1, _ny7EncodeMappingAlgorithm1);
                AddMapping(IcSeries.NY7, _ny7EncodeAlgorithmPair2, _ny7EncodeMappingAlgorithm2);
            }
            else
            {
                // With no family applied, the result is null, the same as after Cancel, so callers
                // cannot tell the two apart from the result alone.
                _mappingEncodeAlgorithms = null;
            }

            // The result is set before the dialog closes, so the caller reads it as soon as
            // ShowDialog returns true. In WPF, setting DialogResult needs a window opened with
            // ShowDialog.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// Add one source to target mapping when both sides resolve
        /// </summary>
        private void AddMapping(IcSeries sourceIcSeries, string sourceEncodeAlgorithm, string targetEncodeAlgorithm)
        {
            // Source text is read under the source family and target text under the current target
            // family, so the same string can yield different objects on the two sides.
            IEncodeAlgorithm source = GetEncodeAlgorithm(sourceIcSeries, sourceEncodeAlgorithm);
            IEncodeAlgorithm target = GetEncodeAlgorithm(_targetIcSeries, targetEncodeAlgorithm);
            if (source != null && target != null)
            {
                // Dictionary.Add throws if a key equal to an earlier one is added, which would
                // happen if two slots of one family resolve to equal source algorithms.
                _mappingEncodeAlgorithms.Add(source, target);
            }
        }

        private void ExecuteCancel(Window window)
        {
            // Discards any earlier result so a cancelled dialog never hands back the mapping from
            // a previous OK.
            _mappingEncodeAlgorithms = null;
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        private void InitializeEncodeMappingGroup(List<IcSeries> sourceIcSeries, IcSeries targetIcSeries)
        {
            // Writes the field rather than the property, so TargetIcSeries raises no change event
            // here.
            _targetIcSeries = targetIcSeries;
            List<string> encodeAlgorithms = GetMappingEncodeAlgorithms(_targetIcSeries);

            // Refilled in place, so controls bound to these collections keep their instance and
            // see the change through the collection's own events.
            FillMappingAlgorithms(_nx1EncodeMappingAlgorithms, encodeAlgorithms);
            FillMappingAlgorithms(_ny5PlusEncodeMappingAlgorithms, encodeAlgorithms);
            FillMappingAlgorithms(_ny6EncodeMappingAlgorithms, encodeAlgorithms);
            FillMappingAlgorithms(_ny7EncodeMappingAlgorithms, encodeAlgorithms);

            // Stays at -1 for an unlisted target family, and then no default selection is written.
            int defaultIndex = -1;
            if (_targetIcSeries == IcSeries.NX1)
            {
                defaultIndex = _nx1DefaultEncodeAlgorithmIndex;
            }
            else if (_targetIcSeries == IcSeries.NY5Plus)
            {
                defaultIndex = _ny5PlusDefaultEncodeAlgorithmIndex;
            }
            else if (_targetIcSeries == IcSeries.NY6)
            {
                defaultIndex = _ny6DefaultEncodeAlgorithmIndex;
            }
            else if (_targetIcSeries == IcSeries.NY7)
            {
                defaultIndex = _ny7DefaultEncodeAlgorithmIndex;
            }

            if (defaultIndex >= 0)
            {
                // With target NY5Plus (one option, index 0) every family gets MDPCM; with target
                // NY6 (three options, index 1) every family gets the ADPCM head with PCM tail.
                if (_nx1EncodeMappingAlgorithms.Count >= defaultIndex + 1)
                {
                    _nx1EncodeMappingAlgorithm5 = _nx1EncodeMappingAlgorithms[defaultIndex];
                    _nx1EncodeMappingAlgorithm6 = _nx1EncodeMappingAlgorithms[defaultIndex];
                    _nx1EncodeMappingAlgorithm9 = _nx1EncodeMappingAlgorithms[defaultIndex];
                    _nx1EncodeMappingAlgorithm10 = _nx1EncodeMappingAlgorithms[defaultIndex];
                }

                if (_ny5PlusEncodeMappingAlgorithms.Count >= defaultIndex + 1)
                {
                    _ny5PlusEncodeMappingAlgorithm2 = _ny5PlusEncodeMappingAlgorithms[defaultIndex];
                }

                if (_ny6EncodeMappingAlgorithms.Count >= defaultIndex + 1)
                {
                    _ny6EncodeMappingAlgorithm1 = _ny6EncodeMappingAlgorithms[defaultIndex];
                    _ny6EncodeMappingAlgorithm2 = _ny6EncodeMappingAlgorithms[defaultIndex];
                    _ny6EncodeMappingAlgorithm4 = _ny6EncodeMappingAlgorithms[defaultIndex];
                }

                if (_ny7EncodeMappingAlgorithms.Count >= defaultIndex + 1)
                {
                    _ny7EncodeMappingAlgorithm1 = _ny7EncodeMappingAlgorithms[defaultIndex];
                    _ny7EncodeMappingAlgorithm2 = _ny7EncodeMappingAlgorithms[defaultIndex];
                }
            }

            // All flags are cleared before the loop, so a family left out of the source list is
            // disabled even if it was enabled earlier. Duplicate entries in the list are harmless.
            _enableNx1 = false;
            _enableNy5Plus = false;
            _enableNy6 = false;
            _enableNy7 = false;
            foreach (IcSeries icSeries in sourceIcSeries)
            {
                if (icSeries == IcSeries.NX1)
                {
                    _enableNx1 = true;
                }
                else if (icSeries == IcSeries.NY5Plus)
                {
                    _enableNy5Plus = true;
                }
                else if (icSeries == IcSeries.NY6)
                {
                    _enableNy6 = true;
                }
                else if (icSeries == IcSeries.NY7)
                {
                    _enableNy7 = true;
                }
            }

            // Runs last, after the Enable flags are final, because the height is summed from them.
            AdjustWindowHeight();
        }

        /// <summary>
        /// Replace the content of a mapping algorithm collection
        /// </summary>
        private static void FillMappingAlgorithms(ObservableCollection<string> mappingAlgorithms, List<string> encodeAlgorithms)
        {
            // Each Add raises its own collection change event, so a bound list rebuilds entry by
            // entry.
            mappingAlgorithms.Clear();
            foreach (string encodeAlgorithm in encodeAlgorithms)
            {
                mappingAlgorithms.Add(encodeAlgorithm);
            }
        }

        /// <summary>
        /// Size the window to the enabled group boxes
        /// </summary>
        private void AdjustWindowHeight()
        {
            // 96 is the fixed part of the window. With NY6 and NX1 enabled the height becomes 96 +
            // 140 + 140 = 376.
            double height = 96;
            if (_enableNy5Plus)
            {
                height += _ny5PlusGroupBoxHeight;
            }

            if (_enableNy6)
            {
                height += _ny6GroupBoxHeight;
            }

            if (_enableNy7)
            {
                height += _ny7GroupBoxHeight;
            }

            if (_enableNx1)
            {
                height += _nx1GroupBoxHeight;
            }

            // Set through the property so a binding on WindowHeight resizes the window.
            WindowHeight = height;
        }

        private void InitializeContent()
        {
            // Each family's instance is created and subscribed at most once, thanks to the null
            // checks below, so repeated calls never attach a second handler to the same group.
            _encodeAlgorithmGroups.Clear();

            // Follows _originIcSeries order, so by default the groups appear as NY6, NY7, NX1.
            foreach (IcSeries icSeries in _originIcSeries)
            {
                if (icSeries == IcSeries.NX1 && nx1Vm == null)
                {
                    nx1Vm = new Nx1EncodeAlgorithmViewModel();
                    nx1Vm.PropertyChanged += Nx1Vm_PropertyChanged;
                    _encodeAlgorithmGroups.Add(nx1Vm);
                }
                else if (icSeries == IcSeries.NY6 && ny6Vm == null)
                {
                    ny6Vm = new Ny6EncodeAlgorithmViewModel();
                    ny6Vm.PropertyChanged += Ny6Vm_PropertyChanged;
                    _encodeAlgorithmGroups.Add(ny6Vm);
                }
                else if (icSeries == IcSeries.NY7 && ny7Vm == null)
                {
                    ny7Vm = new Ny7EncodeAlgorithmViewModel();
                    ny7Vm.PropertyChanged += Ny7Vm_PropertyChanged;
                    _encodeAlgorithmGroups.Add(ny7Vm);
                }
            }

            // The first group starts enabled. Its change event runs the exclusion handler, which
            // turns off any other group already created.
            if (_encodeAlgorithmGroups.Count > 0)
            {
                _encodeAlgorithmGroups[0].EnableMapping = true;
            }

            // Raised explicitly because the collection instance is unchanged and only its contents
            // were rebuilt.
            RaisePropertyChanged("EncodeAlgorithmGroups");
        }

        private void Ny7Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a switch to true acts. Turning the others off raises their events with false,
            // and their handlers ignore those, so the cascade stops after one step.
            if (e.PropertyName == "EnableMapping")
            {
                if ((sender as Ny7EncodeAlgorithmViewModel).EnableMapping)
                {
                    if (ny6Vm != null)
                    {
                        ny6Vm.EnableMapping = false;
                    }

                    if (nx1Vm != null)
                    {
                        nx1Vm.EnableMapping = false;
                    }
                }
            }
        }

        private void Ny6Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Same exclusion as the NY7 handler: NY6 on clears NY7 and NX1.
            if (e.PropertyName == "EnableMapping")
            {
                if ((sender as Ny6EncodeAlgorithmViewModel).EnableMapping)
                {
                    if (ny7Vm != null)
                    {
                        ny7Vm.EnableMapping = false;
                    }

                    if (nx1Vm != null)
                    {
                        nx1Vm.EnableMapping = false;
                    }
                }
            }
        }

        private void Nx1Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // NX1 on clears NY7 and NY6; a group not yet created is skipped through the null
            // checks.
            if (e.PropertyName == "EnableMapping")
            {
                if ((sender as Nx1EncodeAlgorithmViewModel).EnableMapping)
                {
                    if (ny7Vm != null)
                    {
                        ny7Vm.EnableMapping = false;
                    }

                    if (ny6Vm != null)
                    {
                        ny6Vm.EnableMapping = false;
                    }
                }
            }
        }

        /// <summary>
        /// Encode algorithm group collection
        /// </summary>
        public ObservableCollection<IEncodeAlgorithmViewModel> EncodeAlgorithmGroups
        {
            get
            {
                return _encodeAlgorithmGroups;
            }

            set
            {
                // Replacing the collection does not subscribe to the new items, so the exclusion
                // handlers stay on the instances InitializeContent created.
                if (_encodeAlgorithmGroups == value)
                {
                    return;
                }

                _encodeAlgorithmGroups = value;
                RaisePropertyChanged("EncodeAlgorithmGroups");
            }
        }

        /// <summary>
        /// Origin IC series
        /// </summary>
        public List<IcSeries> OriginIcSeries
        {
            get
            {
                return _originIcSeries;
            }

            set
            {
                // No change event and no guard; the list is read only when InitializeContent runs,
                // so it has to be set before that call.
                _originIcSeries = value;
            }
        }

        /// <summary>
        /// Window height
        /// </summary>
        public double WindowHeight
        {
            get
            {
                return _windowHeight;
            }

            set
            {
                // Exact comparison is enough because heights are always sums of the same fixed
                // constants.
                if (_windowHeight == value)
                {
                    return;
                }

                _windowHeight = value;
                RaisePropertyChanged("WindowHeight");
            }
        }
    }
}
