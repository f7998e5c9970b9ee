/*
 * Presents one subpatch, held in Content as either a PitchSection or a Timbre, to a data-bound
 * view and edits it in place. Most properties read and write straight through to that object. The
 * encode-algorithm lists and the head/tail sample texts are local state, rebuilt by
 * RefreshEncodeItems and RefreshHeadTailSamples. Setting Content hooks the object's
 * PropertyChanged to Subpatch_PropertyChanged, which re-raises changes and reruns those refreshes
 * when the mode, source file, loop range or an encode algorithm changes. A selection made in the
 * view goes the other way: an ...EncodeAlgorithmPair setter passes it to the matching
 * Set...EncodeAlgorithmPair method, which turns it into a new algorithm object on Content.
 */
using Q_Midi.ViewModel;
using System;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using Q_Midi.Model;
using Q_Midi.Utility;
using Q_Midi.View;
using Q_Midi.SharedComponent.Utility;
using System.ComponentModel;
using System.IO;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// The only state of its own is the encode-algorithm lists and selections, the head/tail sample
    /// texts and three string lists. Name, pitches, mode, source file and sample rate are not
    /// cached here. They are read from Content on every get, so they reflect the model even without
    /// a change notification.
    /// </summary>
    public class SubpatchPreviewItem : ObservableObject
    {
        #region local fields
        /// <summary>
        /// Holds the subpatch being shown. The properties test it for PitchSection first and then
        /// Timbre. When it is null or any other type, getters return their defaults (empty string,
        /// 0, SupportedMinPitchNumber, HeadAndTail) and the pass-through setters do nothing.
        /// </summary>
        private object _content = null;
        /// <summary>
        /// Backing list for SourceFiles. This class only hands out this list and the two pitch
        /// lists below, or replaces them through the setters; nothing here adds to them or reads
        /// from them.
        /// </summary>
        private ObservableCollection<string> _srcFiles = new ObservableCollection<string>();
        private ObservableCollection<string> _basePitchItems = new ObservableCollection<string>();
        private ObservableCollection<string> _pitchItems = new ObservableCollection<string>();
        /// <summary>
        /// Both sample texts start as "-", the same placeholder RefreshHeadTailSamples writes
        /// first. "-" therefore means that no count applies for the current mode or data.
        /// </summary>
        private string _headSamples = "-";
        private string _tailSamples = "-";

        #endregion

        #region method

        /// <summary>
        /// Rebuilds the choice list and current selection for each encode-algorithm family the
        /// pitch section carries. The view then shows options that fit the current mode, with the
        /// entry matching the stored Head/Tail pair selected. The families are handled one after
        /// another and independently; a family whose algorithm object is null keeps its previous
        /// list and selection.
        /// </summary>
        public void RefreshEncodeItems(PitchSection pitsection)
        {
            // A null section leaves every list and selection as it was.
            if (pitsection == null)
                return;

            // The first family offers three encodings per half, so its lists are built from enum
            // descriptions rather than fixed text.
            if (pitsection.NxpEncodeAlgorithm != null)
            {
                IEncodeAlgorithm nxpea = pitsection.NxpEncodeAlgorithm;
                SynthesizeMode mode = pitsection.Mode;

                // The list is emptied before the mode is tested. In a mode other than HeadAndTail,
                // HeadOnly or TailOnly it therefore stays empty, while the selection, which this
                // overload does not reset, keeps its previous text.
                _nx1EncodeAlgorithmPairs.Clear();
                // Labels come from the enum descriptions rather than literals. Combined entries
                // are built as head label, " + ", tail label, so changing a description changes
                // every entry that uses it.
                string mulawStr = EnumUtility.GetDescription(EncodeAlgorithm.M_LAW);
                string pcmStr = EnumUtility.GetDescription(EncodeAlgorithm.PCM);
                string pcm8Str = EnumUtility.GetDescription(EncodeAlgorithm.PCM8);

                // HeadAndTail offers four combined entries. Their order is a contract with
                // SetNx1EncodeAlgorithmPair, which turns a selected entry back into Head and Tail
                // by its index; adding or reordering entries here needs the same change there.
                if (mode == SynthesizeMode.HeadAndTail)
                {
                    string et0 = $"{mulawStr}" + $" + " + $"{mulawStr}";
                    string et1 = $"{mulawStr}" + $" + " + $"{pcmStr}";
                    string et2 = $"{pcmStr}" + $" + " + $"{pcmStr}";
                    string et3 = $"{pcm8Str}" + $" + " + $"{pcm8Str}";

                    _nx1EncodeAlgorithmPairs.Add(et0);
                    _nx1EncodeAlgorithmPairs.Add(et1);
                    _nx1EncodeAlgorithmPairs.Add(et2);
                    _nx1EncodeAlgorithmPairs.Add(et3);

                    // Maps the stored pair onto an entry: M_LAW/M_LAW selects 0, M_LAW/PCM selects
                    // 1 and PCM8/PCM8 selects 3. Any other pair, such as PCM/M_LAW or PCM/PCM,
                    // falls to entry 2.
                    if (nxpea.Head == EncodeAlgorithm.M_LAW && nxpea.Tail == EncodeAlgorithm.M_LAW)
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[0];
                    }
                    else if (nxpea.Head == EncodeAlgorithm.M_LAW && nxpea.Tail == EncodeAlgorithm.PCM)
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[1];
                    }
                    else if (nxpea.Head == EncodeAlgorithm.PCM8 && nxpea.Tail == EncodeAlgorithm.PCM8)
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[3];
                    }
                    else
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[2];
                    }

                    // The selection was written to the backing field, not the property, so the
                    // setter and SetNx1EncodeAlgorithmPair are skipped and the refresh only
                    // mirrors the model without writing a new algorithm object back into it. Clear
                    // and Add already notify through the collection's own events; these two
                    // notifications make bindings re-read both the list and the selection.
                    RaisePropertyChanged(() => Nx1EncodeAlgorithmPairs);
                    RaisePropertyChanged(() => Nx1EncodeAlgorithmPair);
                }
                else
                {
                    // Single-part modes offer the three plain labels in the order M_LAW, PCM,
                    // PCM8. SetNx1EncodeAlgorithmPair reads them back as indexes 0, 1 and 2.
                    if (mode == SynthesizeMode.HeadOnly || mode == SynthesizeMode.TailOnly)
                    {
                        _nx1EncodeAlgorithmPairs.Add(mulawStr);
                        _nx1EncodeAlgorithmPairs.Add(pcmStr);
                        _nx1EncodeAlgorithmPairs.Add(pcm8Str);

                        // HeadOnly selects by the stored Head and TailOnly by the stored Tail.
                        // M_LAW gives 0, PCM8 gives 2, and anything else, PCM included, gives 1.
                        if (mode == SynthesizeMode.HeadOnly)
                        {
                            if (nxpea.Head == EncodeAlgorithm.M_LAW)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[0];
                            }
                            else if (nxpea.Head == EncodeAlgorithm.PCM8)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[2];
                            }
                            else
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[1];
                            }
                        }
                        else
                        {
                            if (nxpea.Tail == EncodeAlgorithm.M_LAW)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[0];
                            }
                            else if (nxpea.Tail == EncodeAlgorithm.PCM8)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[2];
                            }
                            else
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[1];
                            }
                        }

                        RaisePropertyChanged(() => Nx1EncodeAlgorithmPairs);
                        RaisePropertyChanged(() => Nx1EncodeAlgorithmPair);
                    }
                }
            }

            // This family has one fixed entry, so the stored Head and Tail are not consulted.
            // After the rebuild the selection is that single entry.
            if (pitsection.Ny5PlusEncodeAlgorithm != null)
            {
                IEncodeAlgorithm notused = pitsection.Ny5PlusEncodeAlgorithm;
                SynthesizeMode notused1 = pitsection.Mode;

                _ny5PlusEncodeAlgorithmPairs.Clear();
                _ny5PlusEncodeAlgorithmPairs.Add("MDPCM");
                _ny5PlusEncodeAlgorithmPair = _ny5PlusEncodeAlgorithmPairs[0];
                RaisePropertyChanged(() => Ny5PlusEncodeAlgorithmPairs);
                RaisePropertyChanged(() => Ny5PlusEncodeAlgorithmPair);
            }

            // Follows the pattern of the first family, with three combined entries or two plain
            // ones. The entry order matches the indexes that SetNy6EncodeAlgorithmPair decodes.
            if (pitsection.Ny6EncodeAlgorithm != null)
            {
                IEncodeAlgorithm ny6ea = pitsection.Ny6EncodeAlgorithm;
                SynthesizeMode mode = pitsection.Mode;

                _ny6EncodeAlgorithmPairs.Clear();
                if (mode == SynthesizeMode.HeadAndTail)
                {
                    _ny6EncodeAlgorithmPairs.Add("ADPCM + ADPCM");
                    _ny6EncodeAlgorithmPairs.Add("ADPCM + PCM");
                    _ny6EncodeAlgorithmPairs.Add("PCM + PCM");

                    // ADPCM5/ADPCM5 selects 0 and ADPCM5/PCM selects 1. Every other pair, for
                    // example PCM/ADPCM5, lands on 2.
                    if (ny6ea.Head == EncodeAlgorithm.ADPCM5 && ny6ea.Tail == EncodeAlgorithm.ADPCM5)
                    {
                        _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[0];
                    }
                    else if (ny6ea.Head == EncodeAlgorithm.ADPCM5 && ny6ea.Tail == EncodeAlgorithm.PCM)
                    {
                        _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[1];
                    }
                    else
                    {
                        _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[2];
                    }

                    RaisePropertyChanged(() => Ny6EncodeAlgorithmPairs);
                    RaisePropertyChanged(() => Ny6EncodeAlgorithmPair);
                }
                else
                {
                    // In single-part modes, entry 0 is selected when the half being edited is
                    // ADPCM5, and entry 1 for any other value. A mode outside the three handled
                    // ones leaves the list empty after the Clear above.
                    if (mode == SynthesizeMode.HeadOnly || mode == SynthesizeMode.TailOnly)
                    {
                        _ny6EncodeAlgorithmPairs.Add("ADPCM");
                        _ny6EncodeAlgorithmPairs.Add("PCM");

                        if (mode == SynthesizeMode.HeadOnly)
                        {
                            if (ny6ea.Head == EncodeAlgorithm.ADPCM5)
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[0];
                            }
                            else
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[1];
                            }
                        }
                        else
                        {
                            if (ny6ea.Tail == EncodeAlgorithm.ADPCM5)
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[0];
                            }
                            else
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[1];
                            }
                        }

                        RaisePropertyChanged(() => Ny6EncodeAlgorithmPairs);
                        RaisePropertyChanged(() => Ny6EncodeAlgorithmPair);
                    }
                }
            }

            // The last family has two entries in either shape. The stored value compared is DPCM,
            // and the selection is a plain two-way split.
            if (pitsection.Ny7EncodeAlgorithm != null)
            {
                IEncodeAlgorithm ny7ea = pitsection.Ny7EncodeAlgorithm;
                SynthesizeMode mode = pitsection.Mode;

                _ny7EncodeAlgorithmPairs.Clear();
                if (mode == SynthesizeMode.HeadAndTail)
                {
                    _ny7EncodeAlgorithmPairs.Add("ADPCM + ADPCM");
                    _ny7EncodeAlgorithmPairs.Add("PCM + PCM");

                    // Only DPCM for both halves selects entry 0; a pair with either half set to
                    // anything else selects entry 1. Example: DPCM/PCM gives 1.
                    if (ny7ea.Head == EncodeAlgorithm.DPCM && ny7ea.Tail == EncodeAlgorithm.DPCM)
                    {
                        _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[0];
                    }
                    else
                    {
                        _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[1];
                    }

                    RaisePropertyChanged(() => Ny7EncodeAlgorithmPairs);
                    RaisePropertyChanged(() => Ny7EncodeAlgorithmPair);
                }
                else
                {
                    if (mode == SynthesizeMode.HeadOnly || mode == SynthesizeMode.TailOnly)
                    {
                        _ny7EncodeAlgorithmPairs.Add("ADPCM");
                        _ny7EncodeAlgorithmPairs.Add("PCM");

                        // HeadOnly tests Head and TailOnly tests Tail: DPCM gives entry 0,
                        // otherwise entry 1.
                        if (mode == SynthesizeMode.HeadOnly)
                        {
                            if (ny7ea.Head == EncodeAlgorithm.DPCM)
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[0];
                            }
                            else
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[1];
                            }
                        }
                        else
                        {
                            if (ny7ea.Tail == EncodeAlgorithm.DPCM)
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[0];
                            }
                            else
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[1];
                            }
                        }

                        RaisePropertyChanged(() => Ny7EncodeAlgorithmPairs);
                        RaisePropertyChanged(() => Ny7EncodeAlgorithmPair);
                    }
                }
            }
        }

        /// <summary>
        /// Timbre counterpart of the overload above, with the same lists, order and selection
        /// rules. It differs by first setting each rebuilt family's selection to an empty string.
        /// If the mode is none of the three handled ones, the family ends with an empty list and an
        /// empty selection instead of the old text, and no property notification is raised for it.
        /// </summary>
        public void RefreshEncodeItems(Timbre timbre)
        {
            if (timbre == null)
                return;

            if (timbre.NxpEncodeAlgorithm != null)
            {
                IEncodeAlgorithm nxpea = timbre.NxpEncodeAlgorithm;
                SynthesizeMode mode = timbre.Mode;

                // Writes the backing field, so the property setter, which ignores empty strings,
                // is bypassed and SetNx1EncodeAlgorithmPair does not run.
                _nx1EncodeAlgorithmPair = string.Empty;
                _nx1EncodeAlgorithmPairs.Clear();
                string mulawStr = EnumUtility.GetDescription(EncodeAlgorithm.M_LAW);
                string pcmStr = EnumUtility.GetDescription(EncodeAlgorithm.PCM);
                string pcm8Str = EnumUtility.GetDescription(EncodeAlgorithm.PCM8);

                if (mode == SynthesizeMode.HeadAndTail)
                {
                    string et0 = $"{mulawStr}" + $" + " + $"{mulawStr}";
                    string et1 = $"{mulawStr}" + $" + " + $"{pcmStr}";
                    string et2 = $"{pcmStr}" + $" + " + $"{pcmStr}";
                    string et3 = $"{pcm8Str}" + $" + " + $"{pcm8Str}";
                    _nx1EncodeAlgorithmPairs.Add(et0);
                    _nx1EncodeAlgorithmPairs.Add(et1);
                    _nx1EncodeAlgorithmPairs.Add(et2);
                    _nx1EncodeAlgorithmPairs.Add(et3);

                    if (nxpea.Head == EncodeAlgorithm.M_LAW && nxpea.Tail == EncodeAlgorithm.M_LAW)
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[0];
                    }
                    else if (nxpea.Head == EncodeAlgorithm.M_LAW && nxpea.Tail == EncodeAlgorithm.PCM)
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[1];
                    }
                    else if (nxpea.Head == EncodeAlgorithm.PCM8 && nxpea.Tail == EncodeAlgorithm.PCM8)
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[3];
                    }
                    else
                    {
                        _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[2];
                    }

                    RaisePropertyChanged(() => Nx1EncodeAlgorithmPairs);
                    RaisePropertyChanged(() => Nx1EncodeAlgorithmPair);
                }
                else
                {
                    if (mode == SynthesizeMode.HeadOnly || mode == SynthesizeMode.TailOnly)
                    {
                        _nx1EncodeAlgorithmPairs.Add(mulawStr);
                        _nx1EncodeAlgorithmPairs.Add(pcmStr);
                        _nx1EncodeAlgorithmPairs.Add(pcm8Str);

                        if (mode == SynthesizeMode.HeadOnly)
                        {
                            if (nxpea.Head == EncodeAlgorithm.M_LAW)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[0];
                            }
                            else if (nxpea.Head == EncodeAlgorithm.PCM8)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[2];
                            }
                            else
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[1];
                            }
                        }
                        else
                        {
                            if (nxpea.Tail == EncodeAlgorithm.M_LAW)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[0];
                            }
                            else if (nxpea.Tail == EncodeAlgorithm.PCM8)
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[2];
                            }
                            else
                            {
                                _nx1EncodeAlgorithmPair = _nx1EncodeAlgorithmPairs[1];
                            }
                        }

                        RaisePropertyChanged(() => Nx1EncodeAlgorithmPairs);
                        RaisePropertyChanged(() => Nx1EncodeAlgorithmPair);
                    }
                }
            }

            // The fixed-entry family is rebuilt as in the other overload, after its selection is
            // blanked.
            if (timbre.Ny5PlusEncodeAlgorithm != null)
            {
                IEncodeAlgorithm notused = timbre.Ny5PlusEncodeAlgorithm;
                SynthesizeMode notused1 = timbre.Mode;

                _ny5PlusEncodeAlgorithmPair = string.Empty;
                _ny5PlusEncodeAlgorithmPairs.Clear();
                _ny5PlusEncodeAlgorithmPairs.Add("MDPCM");
                _ny5PlusEncodeAlgorithmPair = _ny5PlusEncodeAlgorithmPairs[0];
                RaisePropertyChanged(() => Ny5PlusEncodeAlgorithmPairs);
                RaisePropertyChanged(() => Ny5PlusEncodeAlgorithmPair);
            }

            // The Ny6 family follows the same index mapping as in the PitchSection overload, after
            // its selection is blanked.
            if (timbre.Ny6EncodeAlgorithm != null)
            {
                IEncodeAlgorithm ny6ea = timbre.Ny6EncodeAlgorithm;
                SynthesizeMode mode = timbre.Mode;

                _ny6EncodeAlgorithmPair = string.Empty;
                _ny6EncodeAlgorithmPairs.Clear();
                if (mode == SynthesizeMode.HeadAndTail)
                {
                    _ny6EncodeAlgorithmPairs.Add("ADPCM + ADPCM");
                    _ny6EncodeAlgorithmPairs.Add("ADPCM + PCM");
                    _ny6EncodeAlgorithmPairs.Add("PCM + PCM");

                    if (ny6ea.Head == EncodeAlgorithm.ADPCM5 && ny6ea.Tail == EncodeAlgorithm.ADPCM5)
                    {
                        _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[0];
                    }
                    else if (ny6ea.Head == EncodeAlgorithm.ADPCM5 && ny6ea.Tail == EncodeAlgorithm.PCM)
                    {
                        _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[1];
                    }
                    else
                    {
                        _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[2];
                    }

                    RaisePropertyChanged(() => Ny6EncodeAlgorithmPairs);
                    RaisePropertyChanged(() => Ny6EncodeAlgorithmPair);
                }
                else
                {
                    if (mode == SynthesizeMode.HeadOnly || mode == SynthesizeMode.TailOnly)
                    {
                        _ny6EncodeAlgorithmPairs.Add("ADPCM");
                        _ny6EncodeAlgorithmPairs.Add("PCM");

                        if (mode == SynthesizeMode.HeadOnly)
                        {
                            if (ny6ea.Head == EncodeAlgorithm.ADPCM5)
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[0];
                            }
                            else
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[1];
                            }
                        }
                        else
                        {
                            if (ny6ea.Tail == EncodeAlgorithm.ADPCM5)
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[0];
                            }
                            else
                            {
                                _ny6EncodeAlgorithmPair = _ny6EncodeAlgorithmPairs[1];
                            }
                        }

                        RaisePropertyChanged(() => Ny6EncodeAlgorithmPairs);
                        RaisePropertyChanged(() => Ny6EncodeAlgorithmPair);
                    }
                }
            }

            // The Ny7 family follows the same DPCM-based two-way split as in the PitchSection
            // overload, after its selection is blanked.
            if (timbre.Ny7EncodeAlgorithm != null)
            {
                IEncodeAlgorithm ny7ea = timbre.Ny7EncodeAlgorithm;
                SynthesizeMode mode = timbre.Mode;

                _ny7EncodeAlgorithmPair = string.Empty;
                _ny7EncodeAlgorithmPairs.Clear();
                if (mode == SynthesizeMode.HeadAndTail)
                {
                    _ny7EncodeAlgorithmPairs.Add("ADPCM + ADPCM");
                    _ny7EncodeAlgorithmPairs.Add("PCM + PCM");

                    if (ny7ea.Head == EncodeAlgorithm.DPCM && ny7ea.Tail == EncodeAlgorithm.DPCM)
                    {
                        _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[0];
                    }
                    else
                    {
                        _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[1];
                    }

                    RaisePropertyChanged(() => Ny7EncodeAlgorithmPairs);
                    RaisePropertyChanged(() => Ny7EncodeAlgorithmPair);
                }
                else
                {
                    if (mode == SynthesizeMode.HeadOnly || mode == SynthesizeMode.TailOnly)
                    {
                        _ny7EncodeAlgorithmPairs.Add("ADPCM");
                        _ny7EncodeAlgorithmPairs.Add("PCM");

                        if (mode == SynthesizeMode.HeadOnly)
                        {
                            if (ny7ea.Head == EncodeAlgorithm.DPCM)
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[0];
                            }
                            else
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[1];
                            }
                        }
                        else
                        {
                            if (ny7ea.Tail == EncodeAlgorithm.DPCM)
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[0];

                            }
                            else
                            {
                                _ny7EncodeAlgorithmPair = _ny7EncodeAlgorithmPairs[1];

                            }
                        }

                        RaisePropertyChanged(() => Ny7EncodeAlgorithmPairs);
                        RaisePropertyChanged(() => Ny7EncodeAlgorithmPair);
                    }
                }
            }
        }

        /// <summary>
        /// Fills HeadSamples and TailSamples from the section's loop range, mode and source file.
        /// The texts are set through the properties, so a notification is raised only when a text
        /// actually changes.
        /// </summary>
        public void RefreshHeadTailSamples(PitchSection pitchSection)
        {
            // Both texts are reset first. Any part the branches below do not fill, such as the
            // head in TailOnly mode, then shows "-" instead of a stale count.
            HeadSamples = "-";
            TailSamples = "-";

            if (pitchSection != null)
            {
                // This check comes before the mode test, so a null loop range leaves both texts at
                // "-" in every mode, HeadOnly included.
                if (pitchSection.LoopRange == null)
                    return;

                SynthesizeMode mode = pitchSection.Mode;
                // In HeadAndTail the head count is the loop start value, and the tail is the loop
                // length counted inclusively. Example: Start 1000, End 1999 gives head "1000" and
                // tail "1000". Because of Math.Abs, a reversed range such as Start 1999, End 999
                // still yields a tail of 1001.
                if (mode == SynthesizeMode.HeadAndTail)
                {
                    HeadSamples = pitchSection.LoopRange.Start.ToString();
                    TailSamples = (Math.Abs(pitchSection.LoopRange.End - pitchSection.LoopRange.Start) + 1).ToString();
                }
                else if (mode == SynthesizeMode.HeadOnly)
                {
                    // HeadOnly shows the whole file's sample count; without a source file the head
                    // stays "-".
                    if (pitchSection.SourceFile != null)
                    {
                        long totalSamples = 0;
                        // Prefers the count of decoded samples; when that list is empty, the count
                        // is derived from the raw data size. Example: SampleDataLength 96000 with
                        // BlockAlign 4 gives 24000.
                        if (pitchSection.SourceFile.Samples.Count > 0)
                        {
                            totalSamples = pitchSection.SourceFile.Samples.Count;
                        }
                        else
                            totalSamples = pitchSection.SourceFile.SampleDataLength / pitchSection.SourceFile.BlockAlign;

                        HeadSamples = totalSamples.ToString();
                    }
                }
                else if (mode == SynthesizeMode.TailOnly)
                {
                    // TailOnly reports only the inclusive loop length; the head keeps the "-" set
                    // above.
                    TailSamples = (Math.Abs(pitchSection.LoopRange.End - pitchSection.LoopRange.Start) + 1).ToString();

                }
            }
        }

        /// <summary>
        /// Timbre counterpart of the method above, with the same reset, null check and per-mode
        /// rules.
        /// </summary>
        public void RefreshHeadTailSamples(Timbre timbre)
        {
            HeadSamples = "-";
            TailSamples = "-";

            if (timbre != null)
            {
                if (timbre.LoopRange == null)
                    return;

                SynthesizeMode mode = timbre.Mode;
                if (mode == SynthesizeMode.HeadAndTail)
                {
                    HeadSamples = timbre.LoopRange.Start.ToString();
                    TailSamples = (Math.Abs(timbre.LoopRange.End - timbre.LoopRange.Start) + 1).ToString();
                }
                else if (mode == SynthesizeMode.HeadOnly)
                {
                    if (timbre.SourceFile != null)
                    {
                        long totalSamples = 0;
                        if (timbre.SourceFile.Samples.Count > 0)
                        {
                            totalSamples = timbre.SourceFile.Samples.Count;
                        }
                        else
                            totalSamples = timbre.SourceFile.SampleDataLength / timbre.SourceFile.BlockAlign;

                        HeadSamples = totalSamples.ToString();
                    }
                }
                else if (mode == SynthesizeMode.TailOnly)
                {
                    TailSamples = (Math.Abs(timbre.LoopRange.End - timbre.LoopRange.Start) + 1).ToString();
                }
            }
        }

        #endregion

        #region handler methods
        /// <summary>
        /// Receives PropertyChanged from the PitchSection or Timbre hooked by the Content setter.
        /// The case labels are this view model's own property names, so a case fires only when the
        /// model raises a change under that exact name. It then re-raises the change here and, for
        /// names that affect derived state, reruns the refresh methods on the current content.
        /// </summary>
        private void Subpatch_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propName = e.PropertyName;

            switch (propName)
            {
                case nameof(SubpatchName):
                    {
                        RaisePropertyChanged(() => SubpatchName);
                        break;
                    }
                case nameof(BasePitch):
                    {
                        RaisePropertyChanged(() => BasePitch);
                        break;
                    }
                case nameof(MinPitch):
                    {
                        RaisePropertyChanged(() => MinPitch);
                        break;
                    }
                case nameof(MaxPitch):
                    {
                        RaisePropertyChanged(() => MaxPitch);
                        break;
                    }
                // A mode change alters both the shape of the encode lists (combined versus single
                // entries) and how samples split between head and tail, so both refreshes run.
                case nameof(Mode):
                    {
                        RaisePropertyChanged(() => Mode);

                        if (Content is PitchSection)
                        {
                            var pitsection = Content as PitchSection;
                            RefreshEncodeItems(pitsection);
                            RefreshHeadTailSamples(pitsection);
                        }
                        else if (Content is Timbre)
                        {
                            var timbre = Content as Timbre;
                            RefreshEncodeItems(timbre);
                            RefreshHeadTailSamples(timbre);
                        }

                        break;
                    }
                case nameof(SourceFiles):
                    {
                        RaisePropertyChanged(() => SourceFiles);
                        break;
                    }
                // A new source file can change the HeadOnly sample count, so only the sample texts
                // are refreshed; the encode lists do not depend on the file.
                case nameof(SourceFile):
                    {
                        RaisePropertyChanged(() => SourceFile);

                        if (_content is PitchSection)
                        {
                            var pitsection = _content as PitchSection;
                            RefreshHeadTailSamples(pitsection);
                        }
                        else if (_content is Timbre)
                        {
                            var timbre = _content as Timbre;
                            RefreshHeadTailSamples(timbre);
                        }
                        break;
                    }
                case nameof(SampleRate):
                    {
                        RaisePropertyChanged(() => SampleRate);
                        break;
                    }
                // A change to any encode-algorithm family reruns the whole RefreshEncodeItems
                // overload. That rebuilds every family whose algorithm object is non-null, not
                // only the one named.
                case nameof(Ny5PlusEncodeAlgorithm):
                    if (_content != null)
                    {
                        if (_content is PitchSection)
                        {
                            var pitsection = _content as PitchSection;
                            RefreshEncodeItems(pitsection);
                        }
                        else if (_content is Timbre)
                        {
                            var timbre = _content as Timbre;
                            RefreshEncodeItems(timbre);
                        }
                    }
                    break;

                case nameof(Ny6EncodeAlgorithm):
                    if (_content != null)
                    {
                        if (_content is PitchSection)
                        {
                            var pitsection = _content as PitchSection;
                            RefreshEncodeItems(pitsection);
                        }
                        else if (_content is Timbre)
                        {
                            var timbre = _content as Timbre;
                            RefreshEncodeItems(timbre);
                        }
                    }
                    break;
                case nameof(Ny7EncodeAlgorithm):
                    if (_content != null)
                    {
                        if (_content is PitchSection)
                        {
                            var pitsection = _content as PitchSection;
                            RefreshEncodeItems(pitsection);
                        }
                        else if (_content is Timbre)
                        {
                            var timbre = _content as Timbre;
                            RefreshEncodeItems(timbre);
                        }
                    }
                    break;
                case nameof(NxpEncodeAlgorithm):
                    {
                        if (_content != null)
                        {
                            if (_content is PitchSection)
                            {
                                var pitsection = _content as PitchSection;
                                RefreshEncodeItems(pitsection);
                            }
                            else if (_content is Timbre)
                            {
                                var timbre = _content as Timbre;
                                RefreshEncodeItems(timbre);
                            }
                        }
                        break;
                    }
                // Selection names are matched and left alone. Because the switch has no default
                // case, names not listed are ignored the same way.
                case nameof(Nx1EncodeAlgorithmPair):
                    {
                        break;
                    }
                case nameof(Ny6EncodeAlgorithmPair):
                    {
                        break;
                    }
                case nameof(Ny7EncodeAlgorithmPair):
                    {
                        break;
                    }
                // Matched by literal text, since this class has no LoopRange member to take a
                // nameof from. The loop range feeds both the head and tail counts.
                case "LoopRange":
                    {
                        if (_content is PitchSection)
                        {
                            var pitsection = _content as PitchSection;
                            RefreshHeadTailSamples(pitsection);
                        }
                        else if (_content is Timbre)
                        {
                            var timbre = _content as Timbre;
                            RefreshHeadTailSamples(timbre);
                        }
                        break;
                    }
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// Setting Content attaches the change handler but fills no lists or sample texts. Those
        /// come from RefreshEncodeItems and RefreshHeadTailSamples, called directly or by the
        /// handler once the model reports a change. No notification is raised for Content itself.
        /// </summary>
        public object Content
        {
            get
            {
                return _content;
            }
            set
            {
                _content = value;

                if (_content != null)
                {
                    if (_content is PitchSection)
                    {
                        var pitsection = _content as PitchSection;
                        // Removing before adding keeps a single subscription when the same object
                        // is assigned again. Removing a handler that was never added does nothing,
                        // so the first assignment is unaffected.
                        pitsection.PropertyChanged -= Subpatch_PropertyChanged;
                        pitsection.PropertyChanged += Subpatch_PropertyChanged;
                    }
                    else if (_content is Timbre)
                    {
                        var timbre = _content as Timbre;
                        timbre.PropertyChanged -= Subpatch_PropertyChanged;
                        timbre.PropertyChanged += Subpatch_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Reads and writes the Name of whichever content type is present. The setter returns early
        /// when the name is unchanged, so a repeated value raises no notification.
        /// </summary>
        public string SubpatchName
        {
            get
            {
                string subpatchname = string.Empty;

                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        subpatchname = (Content as PitchSection).Name;
                    }
                    else if (Content is Timbre)
                    {
                        subpatchname = (Content as Timbre).Name;
                    }
                }

                return subpatchname;
            }
            set
            {
                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        var pitsection = Content as PitchSection;

                        if (pitsection.Name == value)
                            return;

                        pitsection.Name = value;
                        RaisePropertyChanged(() => SubpatchName);
                    }
                    else if (Content is Timbre)
                    {
                        var timbre = Content as Timbre;

                        if (timbre.Name == value)
                            return;

                        timbre.Name = value;
                        RaisePropertyChanged(() => SubpatchName);
                    }
                }
            }
        }

        /// <summary>
        /// Assigning another list instance notifies bindings; assigning the same instance does
        /// nothing. Edits inside the list notify through the collection's own events instead.
        /// </summary>
        public ObservableCollection<string> BasePitchItems
        {
            get
            {
                return _basePitchItems;
            }
            set
            {
                if (_basePitchItems == value)
                    return;

                _basePitchItems = value;
                RaisePropertyChanged(() => BasePitchItems);
            }
        }

        public ObservableCollection<string> PitchItems
        {
            get
            {
                return _pitchItems;
            }
            set
            {
                if (_pitchItems == value)
                    return;

                _pitchItems = value;
                RaisePropertyChanged(() => PitchItems);
            }
        }

        /// <summary>
        /// Raised before a PitchSection's base pitch is changed, with the section as sender and the
        /// proposed pitch in the args. A subscriber can cancel the change by setting Handled.
        /// </summary>
        public event EventHandler<SubpatchPreviewItemEventArgs> BasePitchChanging;
        /// <summary>
        /// Without content the base pitch reads as PitchUtility.SupportedMinPitchNumber.
        /// </summary>
        public int BasePitch
        {
            get
            {
                int basePitch = PitchUtility.SupportedMinPitchNumber;

                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        basePitch = (Content as PitchSection).BasePitch;
                    }
                    else if (Content is Timbre)
                    {
                        basePitch = (Content as Timbre).BasePitch;
                    }
                }

                return basePitch;
            }
            set
            {
                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        var pitsection = Content as PitchSection;

                        if (pitsection.BasePitch == value)
                            return;

                        // The args carry only the proposed pitch; the current one is still
                        // available on the sender.
                        SubpatchPreviewItemEventArgs e = new SubpatchPreviewItemEventArgs()
                        {
                            BasePitch = value,
                        };

                        BasePitchChanging?.Invoke(pitsection, e);
                        // Handled is read once, after every subscriber has run. If it is set, the
                        // section keeps its old pitch and no notification is raised.
                        if(e.Handled)
                            return;

                        pitsection.BasePitch = value;

                        RaisePropertyChanged(() => BasePitch);
                    }
                    else if (Content is Timbre)
                    {
                        // A Timbre's base pitch is written without raising BasePitchChanging, so
                        // subscribers are not consulted for it.
                        var timbre = Content as Timbre;

                        if (timbre.BasePitch == value)
                            return;

                        timbre.BasePitch = value;
                        RaisePropertyChanged(() => BasePitch);
                    }
                }
            }
        }

        /// <summary>
        /// The pitch range applies to PitchSection content only. For a Timbre or no content, the
        /// getter returns SupportedMinPitchNumber and the setter does nothing.
        /// </summary>
        public int MinPitch
        {
            get
            {
                int minPitch = PitchUtility.SupportedMinPitchNumber;

                if (Content != null && Content is PitchSection)
                {
                    minPitch = (Content as PitchSection).MinPitch;
                }

                return minPitch;
            }
            set
            {
                if (Content != null && Content is PitchSection)
                {
                    var pitsection = Content as PitchSection;

                    if (pitsection.MinPitch == value)
                        return;

                    // Keeps MinPitch at or below MaxPitch. Example: with MaxPitch 72, a requested
                    // 80 stores 72.
                    if (value > pitsection.MaxPitch)
                        value = pitsection.MaxPitch;

                    pitsection.MinPitch = value;
                    RaisePropertyChanged(() => MinPitch);
                }
            }
        }

        /// <summary>
        /// Same PitchSection-only rule and default as MinPitch.
        /// </summary>
        public int MaxPitch
        {
            get
            {
                int maxPitch = PitchUtility.SupportedMinPitchNumber;

                if (Content != null && Content is PitchSection)
                {
                    maxPitch = (Content as PitchSection).MaxPitch;
                    
                }

                return maxPitch;
            }
            set
            {
                if (Content != null && Content is PitchSection)
                {
                    var pitsection = Content as PitchSection;
                    
                    if (pitsection.MaxPitch == value)
                        return;

                    // Keeps MaxPitch at or above MinPitch. Example: with MinPitch 48, a requested
                    // 40 stores 48.
                    if (value < pitsection.MinPitch)
                        value = pitsection.MinPitch;
                    
                    pitsection.MaxPitch = value;
                    RaisePropertyChanged(() => MaxPitch);
                }
            }
        }

        /// <summary>
        /// Without content the mode reads as HeadAndTail. The setter only writes the model and
        /// notifies. The encode lists and sample texts are rebuilt only if the model raises its own
        /// Mode change, which Subpatch_PropertyChanged handles.
        /// </summary>
        public SynthesizeMode Mode
        {
            get
            {
                SynthesizeMode mode = SynthesizeMode.HeadAndTail;
                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        mode = (Content as PitchSection).Mode;
                    }
                    else if (Content is Timbre)
                    {
                        mode = (Content as Timbre).Mode;
                    }
                }

                return mode;
            }
            set
            {
                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        var pitsection = Content as PitchSection;

                        if (pitsection.Mode == value)
                            return;

                        pitsection.Mode = value;
                        RaisePropertyChanged(() => Mode);
                    }
                    else if (Content is Timbre)
                    {
                        var timbre = Content as Timbre;

                        if (timbre.Mode == value)
                            return;

                        timbre.Mode = value;
                        RaisePropertyChanged(() => Mode);
                    }
                }
            }
        }

        /// <summary>
        /// Replacing the instance notifies bindings; assigning the same instance does nothing.
        /// </summary>
        public ObservableCollection<string> SourceFiles
        {
            get
            {
                return _srcFiles;
            }
            set
            {
                if (_srcFiles == value)
                    return;

                _srcFiles = value;

                RaisePropertyChanged(() => SourceFiles);
            }
        }

        /// <summary>
        /// Exposes the source file by its Name. The empty string stands for no content or no file.
        /// </summary>
        public string SourceFile
        {
            get
            {
                string sourceFileName = string.Empty;

                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        var pitsection = Content as PitchSection;
                        if (pitsection.SourceFile != null)
                        {
                            sourceFileName = pitsection.SourceFile.Name;
                        }
                    }
                    else if (Content is Timbre)
                    {
                        var timbre = Content as Timbre;

                        if (timbre.SourceFile != null)
                        {
                            sourceFileName = timbre.SourceFile.Name;
                        }
                    }
                }

                return sourceFileName;
            }
            // The setter takes a file name without a directory and looks it up in
            // QMidiProjectService.SourceWavFiles, comparing it with the file-name part of each
            // FilePath. The first match wins. A name with no match leaves the current file in
            // place and raises nothing.
            set
            {
                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        var pitsection = Content as PitchSection;
                        
                        foreach (WavFile wavfile in QMidiProjectService.SourceWavFiles)
                        {
                            if (System.IO.Path.GetFileName(wavfile.FilePath) == value)
                            {
                                // Choosing the file already assigned ends the search without a
                                // notification.
                                if (pitsection.SourceFile == wavfile)
                                    break;

                                pitsection.SourceFile = wavfile;
                                RaisePropertyChanged(() => SourceFile);

                                return;
                            }
                        }
                    }
                    else if (Content is Timbre)
                    {
                        var timbre = Content as Timbre;

                        foreach(WavFile wavfile in QMidiProjectService.SourceWavFiles)
                        {
                            if (System.IO.Path.GetFileName(wavfile.FilePath) == value)
                            {
                                if (timbre.SourceFile == wavfile)
                                    break;

                                timbre.SourceFile = wavfile;
                                RaisePropertyChanged(() => SourceFile);

                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the assigned file's sample rate, or 0 when there is no content or no file.
        /// </summary>
        public int SampleRate
        {
            get
            {
                int sampleRate = 0;

                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        var pitsection = Content as PitchSection;
                        
                        if (pitsection.SourceFile != null)
                        {
                            sampleRate = pitsection.SourceFile.SampleRate;
                        }
                    }
                    else if (Content is Timbre)
                    {   
                        var timbre = Content as Timbre;

                        if (timbre.SourceFile != null)
                        {
                            sampleRate = timbre.SourceFile.SampleRate;
                        }
                    }
                }

                return sampleRate;
            }
            set
            {
                if (Content != null)
                {
                    if (Content is PitchSection)
                    {
                        var pitsection = Content as PitchSection;

                        if (pitsection.SourceFile != null)
                        {
                            // The rate is written onto the WavFile object itself, which the
                            // SourceFile setter takes from QMidiProjectService.SourceWavFiles.
                            // Every section or timbre holding that same object therefore sees the
                            // new rate. Without a file, the value is dropped and nothing is
                            // raised.
                            pitsection.SourceFile.SampleRate = value;
                            RaisePropertyChanged(() => SampleRate);
                        }
                    }
                    else if (Content is Timbre)
                    {
                        var timbre = Content as Timbre;

                        if (timbre.SourceFile != null)
                        {
                            timbre.SourceFile.SampleRate = value;
                            RaisePropertyChanged(() => SampleRate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Display text holding either a count or "-", written by RefreshHeadTailSamples.
        /// </summary>
        public string HeadSamples
        {
            get
            {
                return _headSamples;
            }
            set
            {
                if (_headSamples == value)
                    return;

                _headSamples = value;

                RaisePropertyChanged(() => HeadSamples);
            }
        }

        public string TailSamples
        {
            get
            {
                return _tailSamples;
            }
            set
            {
                if (_tailSamples == value)
                    return;

                _tailSamples = value;

                RaisePropertyChanged(() => TailSamples);
            }
        }

        /// <summary>
        /// Turns the selected entry of the first family back into a new NxpEncodeAlgorithm and
        /// assigns it to Content. The entry's index in the current list decides Head and Tail, so
        /// the list order built by RefreshEncodeItems must match the branches here.
        /// </summary>
        private void SetNx1EncodeAlgorithmPair(string encodeAlgorithmPair)
        {
            if (encodeAlgorithmPair == string.Empty || encodeAlgorithmPair == "")
                return;

            // IndexOf compares text. An entry not in the list gives -1, which matches no branch
            // below.
            int index = _nx1EncodeAlgorithmPairs.IndexOf(encodeAlgorithmPair);

            // Mode is read from Content through the property, so with no content it counts as
            // HeadAndTail.
            if (Mode == SynthesizeMode.HeadAndTail)
            {
                // In HeadAndTail mode an index of -1 leaves this null, and that null is what gets
                // assigned to the content.
                NxpEncodeAlgorithm nxea = null;
                if (index == 0)
                {
                    nxea = new NxpEncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.M_LAW,
                        Tail = EncodeAlgorithm.M_LAW,
                    };
                }
                else if (index == 1)
                {
                    nxea = new NxpEncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.M_LAW,
                        Tail = EncodeAlgorithm.PCM,
                    };

                }
                else if (index == 2)
                {
                    nxea = new NxpEncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.PCM,
                        Tail = EncodeAlgorithm.PCM,
                    };
                }
                else if (index == 3)
                {
                    nxea = new NxpEncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.PCM8,
                        Tail = EncodeAlgorithm.PCM8,
                    };
                }

                // The two type tests are separate ifs. Content is only one type at a time, so at
                // most one assignment happens.
                if (Content is PitchSection)
                {
                    var pitsection = Content as PitchSection;
                    pitsection.NxpEncodeAlgorithm = nxea;
                }

                if (Content is Timbre)
                {
                    var timbre = Content as Timbre;
                    timbre.NxpEncodeAlgorithm = nxea;
                }
            }
            else
            {
                // Single-part modes change only the half being edited; the other half is copied
                // from the algorithm already on the content. Example: a stored M_LAW/PCM8 in
                // HeadOnly mode with entry 1 chosen becomes PCM/PCM8.
                if (Mode == SynthesizeMode.HeadOnly || Mode == SynthesizeMode.TailOnly)
                {
                    if (Mode == SynthesizeMode.HeadOnly)
                    {
                        if (index == 0)
                        {
                            NxpEncodeAlgorithm nxea = new NxpEncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.M_LAW,
                                Tail = EncodeAlgorithm.PCM,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                // When the content has no algorithm object there is no other half
                                // to copy, and nothing is assigned.
                                if (pitsection.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Tail = pitsection.NxpEncodeAlgorithm.Tail;
                                    pitsection.NxpEncodeAlgorithm = nxea;
                                }
                            }

                            // Content is tested again as a Timbre; for a PitchSection this cast
                            // gives null and the block is skipped.
                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Tail = timbre.NxpEncodeAlgorithm.Tail;
                                    timbre.NxpEncodeAlgorithm = nxea;
                                }
                            }
                        }
                        else if (index == 1)
                        {
                            NxpEncodeAlgorithm nxea = new NxpEncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM,
                                Tail = EncodeAlgorithm.PCM,

                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                if (pitsection.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Tail = pitsection.NxpEncodeAlgorithm.Tail;
                                    pitsection.NxpEncodeAlgorithm = nxea;
                                }
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Tail = timbre.NxpEncodeAlgorithm.Tail;
                                    timbre.NxpEncodeAlgorithm = nxea;
                                }
                            }
                        }
                        else if (index == 2)
                        {
                            NxpEncodeAlgorithm nxea = new NxpEncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM8,
                                Tail = EncodeAlgorithm.PCM8,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                if (pitsection.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Tail = pitsection.NxpEncodeAlgorithm.Tail;
                                    pitsection.NxpEncodeAlgorithm = nxea;
                                }
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Tail = timbre.NxpEncodeAlgorithm.Tail;
                                    timbre.NxpEncodeAlgorithm = nxea;
                                }
                            }
                        }

                    }
                    else
                    {
                        // TailOnly mirrors the branch above: the chosen entry sets Tail and the
                        // stored Head is copied over. Example: a stored PCM8/M_LAW with entry 1
                        // chosen becomes PCM8/PCM.
                        if (index == 0)
                        {
                            NxpEncodeAlgorithm nxea = new NxpEncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.M_LAW,
                                Tail = EncodeAlgorithm.M_LAW,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                if (pitsection.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Head = pitsection.NxpEncodeAlgorithm.Head;
                                    pitsection.NxpEncodeAlgorithm = nxea;
                                }
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Head = timbre.NxpEncodeAlgorithm.Head;
                                    timbre.NxpEncodeAlgorithm = nxea;
                                }
                            }
                        }
                        else if (index == 1)
                        {
                            NxpEncodeAlgorithm nxea = new NxpEncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM,
                                Tail = EncodeAlgorithm.PCM,

                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                if (pitsection.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Head = pitsection.NxpEncodeAlgorithm.Head;
                                    pitsection.NxpEncodeAlgorithm = nxea;
                                }
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Head = timbre.NxpEncodeAlgorithm.Head;
                                    timbre.NxpEncodeAlgorithm = nxea;
                                }
                            }
                        }
                        else if (index == 2)
                        {
                            NxpEncodeAlgorithm nxea = new NxpEncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM8,
                                Tail = EncodeAlgorithm.PCM8,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                if (pitsection.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Head = pitsection.NxpEncodeAlgorithm.Head;
                                    pitsection.NxpEncodeAlgorithm = nxea;
                                }
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.NxpEncodeAlgorithm != null)
                                {
                                    nxea.Head = timbre.NxpEncodeAlgorithm.Head;
                                    timbre.NxpEncodeAlgorithm = nxea;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new algorithm object with Head ADPCM5 and Tail PCM and assigns it to whichever
        /// content type is present. The family's list holds a single entry.
        /// </summary>
        private void SetNy5PlusEncodeAlgorithmPair(string encodeAlgorithmPair)
        {
            Ny5PlusEncodeAlgorithm ny5ea = new Ny5PlusEncodeAlgorithm()
            {
                Head = EncodeAlgorithm.ADPCM5,
                Tail = EncodeAlgorithm.PCM,
            };

            var pitsection = Content as PitchSection;
            if (pitsection != null)
            {
                pitsection.Ny5PlusEncodeAlgorithm = ny5ea;
            }

            var timbre = Content as Timbre;
            if (timbre != null)
            {
                timbre.Ny5PlusEncodeAlgorithm = ny5ea;
            }

        }

        /// <summary>
        /// Ny6 counterpart of SetNx1EncodeAlgorithmPair. The entry's index in the current list
        /// decides Head and Tail, following the order RefreshEncodeItems builds.
        /// </summary>
        private void SetNy6EncodeAlgorithmPair(string encodeAlgorithmPair)
        {
            if (encodeAlgorithmPair == string.Empty || encodeAlgorithmPair == "")
                return;

            int index = _ny6EncodeAlgorithmPairs.IndexOf(encodeAlgorithmPair);

            if (Mode == SynthesizeMode.HeadAndTail)
            {
                Ny6EncodeAlgorithm ny6ea = null;
                // In HeadAndTail, 0 gives ADPCM5/ADPCM5, 1 gives ADPCM5/PCM and 2 gives PCM/PCM.
                // An index of -1 leaves null, which is then assigned.
                if (index == 0)
                {
                    ny6ea = new Ny6EncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.ADPCM5,
                        Tail = EncodeAlgorithm.ADPCM5,
                    };
                }
                else if (index == 1)
                {
                    ny6ea = new Ny6EncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.ADPCM5,
                        Tail = EncodeAlgorithm.PCM,
                    };

                }
                else if (index == 2)
                {
                    ny6ea = new Ny6EncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.PCM,
                        Tail = EncodeAlgorithm.PCM,
                    };
                }


                if (Content is PitchSection)
                {
                    var pitsection = Content as PitchSection;
                    pitsection.Ny6EncodeAlgorithm = ny6ea;
                }

                if (Content is Timbre)
                {
                    var timbre = Content as Timbre;
                    timbre.Ny6EncodeAlgorithm = ny6ea;
                }
            }
            else
            {
                if (Mode == SynthesizeMode.HeadOnly || Mode == SynthesizeMode.TailOnly)
                {
                    if (Mode == SynthesizeMode.HeadOnly)
                    {
                        // HeadOnly with entry 0 sets Head to ADPCM5 and copies the stored Tail. It
                        // assigns only when an algorithm object already exists.
                        if (index == 0)
                        {
                            Ny6EncodeAlgorithm ny6ea = new Ny6EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.ADPCM5,
                                Tail = EncodeAlgorithm.PCM,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                if (pitsection.Ny6EncodeAlgorithm != null)
                                {
                                    ny6ea.Tail = pitsection.Ny6EncodeAlgorithm.Tail;
                                    pitsection.Ny6EncodeAlgorithm = ny6ea;
                                }
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.Ny6EncodeAlgorithm != null)
                                {
                                    ny6ea.Tail = timbre.Ny6EncodeAlgorithm.Tail;
                                    timbre.Ny6EncodeAlgorithm = ny6ea;
                                }
                            }
                        }
                        else if (index == 1)
                        {
                            // HeadOnly with entry 1 assigns PCM/PCM as a whole without reading the
                            // stored algorithm, so it applies even when the content had none.
                            Ny6EncodeAlgorithm ny6ea = new Ny6EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM,
                                Tail = EncodeAlgorithm.PCM,

                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                pitsection.Ny6EncodeAlgorithm = ny6ea;
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                timbre.Ny6EncodeAlgorithm = ny6ea;
                            }
                        }

                    }
                    else
                    {
                        // TailOnly with entry 0 assigns ADPCM5/ADPCM5 as a whole, without reading
                        // the stored algorithm.
                        if (index == 0)
                        {
                            Ny6EncodeAlgorithm ny6ea = new Ny6EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.ADPCM5,
                                Tail = EncodeAlgorithm.ADPCM5,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                pitsection.Ny6EncodeAlgorithm = ny6ea;
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                timbre.Ny6EncodeAlgorithm = ny6ea;
                            }
                        }
                        else if (index == 1)
                        {
                            // TailOnly with entry 1 sets Tail to PCM and copies the stored Head.
                            // It assigns only when an algorithm object exists.
                            Ny6EncodeAlgorithm ny6ea = new Ny6EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM,
                                Tail = EncodeAlgorithm.PCM,

                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                if (pitsection.Ny6EncodeAlgorithm != null)
                                {
                                    ny6ea.Head = pitsection.Ny6EncodeAlgorithm.Head;
                                    pitsection.Ny6EncodeAlgorithm = ny6ea;
                                }
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                if (timbre.Ny6EncodeAlgorithm != null)
                                {
                                    ny6ea.Head = timbre.Ny6EncodeAlgorithm.Head;
                                    timbre.Ny6EncodeAlgorithm = ny6ea;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ny7 counterpart. Every branch here assigns a whole new object with both halves equal and
        /// never reads the stored algorithm.
        /// </summary>
        private void SetNy7EncodeAlgorithmPair(string encodeAlgorithmPair)
        {
            if (encodeAlgorithmPair == string.Empty || encodeAlgorithmPair == "")
                return;

            int index = _ny7EncodeAlgorithmPairs.IndexOf(encodeAlgorithmPair);

            if (Mode == SynthesizeMode.HeadAndTail)
            {
                Ny7EncodeAlgorithm ny7ea = null;
                // Entry 0 means DPCM for both halves; any other index, -1 included, means PCM for
                // both.
                if (index == 0)
                {
                    ny7ea = new Ny7EncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.DPCM,
                        Tail = EncodeAlgorithm.DPCM,
                    };
                }
                else
                {
                    ny7ea = new Ny7EncodeAlgorithm()
                    {
                        Head = EncodeAlgorithm.PCM,
                        Tail = EncodeAlgorithm.PCM,
                    };

                }

                if (Content is PitchSection)
                {
                    var pitsection = Content as PitchSection;
                    pitsection.Ny7EncodeAlgorithm = ny7ea;
                }

                if (Content is Timbre)
                {
                    var timbre = Content as Timbre;
                    timbre.Ny7EncodeAlgorithm = ny7ea;
                }
            }
            else
            {
                if (Mode == SynthesizeMode.HeadOnly || Mode == SynthesizeMode.TailOnly)
                {
                    // HeadOnly and TailOnly follow the same rule as HeadAndTail, so both halves
                    // take the chosen value in either mode.
                    if (Mode == SynthesizeMode.HeadOnly)
                    {
                        if (index == 0)
                        {
                            Ny7EncodeAlgorithm ny7ea = new Ny7EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.DPCM,
                                Tail = EncodeAlgorithm.DPCM,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                pitsection.Ny7EncodeAlgorithm = ny7ea;
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                timbre.Ny7EncodeAlgorithm = ny7ea;
                            }
                        }
                        else
                        {
                            Ny7EncodeAlgorithm ny7ea = new Ny7EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM,
                                Tail = EncodeAlgorithm.PCM,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                pitsection.Ny7EncodeAlgorithm = ny7ea;
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                timbre.Ny7EncodeAlgorithm = ny7ea;
                            }
                        }
                    }
                    else
                    {
                        if (index == 0)
                        {
                            Ny7EncodeAlgorithm ny7ea = new Ny7EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.DPCM,
                                Tail = EncodeAlgorithm.DPCM,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                pitsection.Ny7EncodeAlgorithm = ny7ea;
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                timbre.Ny7EncodeAlgorithm = ny7ea;
                            }
                        }
                        else
                        {
                            Ny7EncodeAlgorithm ny7ea = new Ny7EncodeAlgorithm()
                            {
                                Head = EncodeAlgorithm.PCM,
                                Tail = EncodeAlgorithm.PCM,
                            };

                            var pitsection = Content as PitchSection;
                            if (pitsection != null)
                            {
                                pitsection.Ny7EncodeAlgorithm = ny7ea;
                            }

                            var timbre = Content as Timbre;
                            if (timbre != null)
                            {
                                timbre.Ny7EncodeAlgorithm = ny7ea;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Initial list for the first family, used until RefreshEncodeItems rebuilds it from enum
        /// descriptions. It holds three combined entries, while the HeadAndTail rebuild adds a
        /// fourth for PCM8.
        /// </summary>
        private ObservableCollection<string> _nx1EncodeAlgorithmPairs = new ObservableCollection<string>()
        {
            "μ-LAW + μ-LAW",
            "μ-LAW + PCM",
            "PCM + PCM",
        };
        /// <summary>
        /// Initial selections, one per family, shown before the first refresh. These are the
        /// backing fields that RefreshEncodeItems writes directly.
        /// </summary>
        private string _nx1EncodeAlgorithmPair = "PCM + PCM";

        /// <summary>
        /// A single fixed entry, the same one the refresh writes back.
        /// </summary>
        private ObservableCollection<string> _ny5PlusEncodeAlgorithmPairs = new ObservableCollection<string>()
        {
            "MDPCM",
        };
        private string _ny5PlusEncodeAlgorithmPair = "MDPCM";

        private ObservableCollection<string> _ny6EncodeAlgorithmPairs = new ObservableCollection<string>()
        {
            "ADPCM + ADPCM",
            "ADPCM + PCM",
            "PCM + PCM",
        };
        private string _ny6EncodeAlgorithmPair = "ADPCM + PCM";

        private ObservableCollection<string> _ny7EncodeAlgorithmPairs = new ObservableCollection<string>()
        {
            "ADPCM + ADPCM",
            "PCM + PCM"
        };
        private string _ny7EncodeAlgorithmPair = "PCM + PCM";


        /// <summary>
        /// Replacing a list instance notifies bindings; assigning the same instance does nothing.
        /// RefreshEncodeItems edits the existing instance rather than replacing it.
        /// </summary>
        public ObservableCollection<string> Nx1EncodeAlgorithmPairs
        {
            get
            {
                return _nx1EncodeAlgorithmPairs;
            }
            set
            {
                if (_nx1EncodeAlgorithmPairs == value)
                    return;

                _nx1EncodeAlgorithmPairs = value;
                RaisePropertyChanged(() => Nx1EncodeAlgorithmPairs);
            }
        }

        /// <summary>
        /// Selection bound from the view. A new, non-empty value is stored, pushed into Content by
        /// SetNx1EncodeAlgorithmPair and then announced. The refresh path writes the backing field
        /// and so never comes through here.
        /// </summary>
        public string Nx1EncodeAlgorithmPair
        {
            get
            {
                return _nx1EncodeAlgorithmPair;
            }
            set
            {
                // Null or empty values are ignored, so the selection and the model keep their
                // current pair. An unchanged value is also ignored, so re-selecting the same entry
                // writes nothing.
                if (_nx1EncodeAlgorithmPair == value || value == string.Empty || value == null)
                    return;

                _nx1EncodeAlgorithmPair = value;
                // The backing field is updated before the call, and the Set method receives that
                // same text. The notification comes last, after the model has its new algorithm.
                SetNx1EncodeAlgorithmPair(_nx1EncodeAlgorithmPair);

                RaisePropertyChanged(() => Nx1EncodeAlgorithmPair);
            }
        }

        public ObservableCollection<string> Ny5PlusEncodeAlgorithmPairs
        {
            get
            {
                return _ny5PlusEncodeAlgorithmPairs;
            }
            set
            {
                if (_ny5PlusEncodeAlgorithmPairs == value)
                    return;

                _ny5PlusEncodeAlgorithmPairs = value;
                RaisePropertyChanged(() => Ny5PlusEncodeAlgorithmPairs);
            }
        }

        /// <summary>
        /// Same chain for the single-entry family; SetNy5PlusEncodeAlgorithmPair assigns a fixed
        /// ADPCM5/PCM object.
        /// </summary>
        public string Ny5PlusEncodeAlgorithmPair
        {
            get
            {
                return _ny5PlusEncodeAlgorithmPair;
            }
            set
            {
                if (_ny5PlusEncodeAlgorithmPair == value || value == string.Empty || value == null)
                    return;

                _ny5PlusEncodeAlgorithmPair = value;
                SetNy5PlusEncodeAlgorithmPair(_ny5PlusEncodeAlgorithmPair);

                RaisePropertyChanged(() => Ny5PlusEncodeAlgorithmPair);
            }
        }

        /// <summary>
        /// Replacing the Ny6 list instance notifies bindings; the same instance is ignored.
        /// </summary>
        public ObservableCollection<string> Ny6EncodeAlgorithmPairs
        {
            get
            {
                return _ny6EncodeAlgorithmPairs;
            }
            set
            {
                if (_ny6EncodeAlgorithmPairs == value)
                    return;

                _ny6EncodeAlgorithmPairs = value;
                RaisePropertyChanged(() => Ny6EncodeAlgorithmPairs);
            }
        }

        /// <summary>
        /// Same chain; the chosen text is decoded by its index in the current Ny6 list.
        /// </summary>
        public string Ny6EncodeAlgorithmPair
        {
            get
            {
                return _ny6EncodeAlgorithmPair;
            }
            set
            {
                if (_ny6EncodeAlgorithmPair == value || value == string.Empty || value == null)
                    return;

                _ny6EncodeAlgorithmPair = value;
                SetNy6EncodeAlgorithmPair(_ny6EncodeAlgorithmPair);

                RaisePropertyChanged(() => Ny6EncodeAlgorithmPair);
            }
        }

        /// <summary>
        /// Replacing the Ny7 list instance notifies bindings; the same instance is ignored.
        /// </summary>
        public ObservableCollection<string> Ny7EncodeAlgorithmPairs
        {
            get
            {
                return _ny7EncodeAlgorithmPairs;
            }
            set
            {
                if (_ny7EncodeAlgorithmPairs == value)
                    return;

                _ny7EncodeAlgorithmPairs = value;
                RaisePropertyChanged(() => Ny7EncodeAlgorithmPairs);
            }
        }

        /// <summary>
        /// Same chain; index 0 in the Ny7 list means DPCM for both halves, anything else PCM for
        /// both.
        /// </summary>
        public string Ny7EncodeAlgorithmPair
        {
            get
            {
                return _ny7EncodeAlgorithmPair;
            }
            set
            {
                if (_ny7EncodeAlgorithmPair == value || value == string.Empty || value == null)
                    return;

                _ny7EncodeAlgorithmPair = value;
                SetNy7EncodeAlgorithmPair(_ny7EncodeAlgorithmPair);

                RaisePropertyChanged(() => Ny7EncodeAlgorithmPair);
            }
        }

        
        #endregion
    }
}
