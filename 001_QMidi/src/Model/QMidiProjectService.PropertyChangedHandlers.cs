/*
 * Reacts to property changes on the current project's pitch sections and timbres by marking the
 * project dirty, and for a Lite Nyquest 5+ demo setting it also keeps pitch ranges consistent and
 * checks base pitch and sample rate combinations. A pitch section's PropertyChanged event lands in
 * the pitch section handler, which picks a branch by property name and returns right after setting
 * IsDirty. Both handlers read the shared _currentProject and do nothing while it is null. Before
 * writing pitch bounds, the pitch section handler unsubscribes from the target section and
 * resubscribes afterwards, so its own writes do not trigger it again. Validation problems are
 * reported with modal message boxes but are not undone.
 */
using Q_Midi.Converters;
using Q_Midi.Service;
using Q_Midi.Utility;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Compared with PropertyName in the ENV branch, so a pitch section property named
        /// "EnvFile" marks the project dirty.
        /// </summary>
        private const string _envDirectoryName = "EnvFile";
        /// <summary>
        /// Project whose demo setting, IDB instruments and dirty flag the handlers use; while null,
        /// both handlers return at once.
        /// </summary>
        private QMidiProject _currentProject;

        #region EventHandler

        /// <summary>
        /// Only the property names tested below have an effect. Any other name falls through every
        /// branch and leaves IsDirty unchanged.
        /// </summary>
        private void PitchSection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_currentProject == null)
            {
                return;
            }

            // Events raised by anything other than a PitchSection are ignored.
            PitchSection sender2 = sender as PitchSection;

            if (sender2 == null)
            {
                return;
            }

            #region BasePitch
            #region Nyquest 5+
            if (e.PropertyName == "BasePitch")
            {
                // The `as` cast yields null for other demo setting types, so only a Lite
                // Ny5PlusDemoSetting gets the pitch logic. Every other case just marks the project
                // dirty below.
                Ny5PlusDemoSetting currentNy5PlusDemoSetting = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;

                if ((currentNy5PlusDemoSetting != null) && (currentNy5PlusDemoSetting.Type == ProjectType.Lite))
                {
                    // With four subpatches the bounds follow from the new base pitch through
                    // PitchUtility. The handler is detached during the two writes so that any
                    // PropertyChanged they raise does not re-enter this method.
                    if (currentNy5PlusDemoSetting.ToneSubpatchMaximum == 4)
                    {
                        sender2.PropertyChanged -= PitchSection_PropertyChanged;
                        sender2.MaxPitch = PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(currentNy5PlusDemoSetting.ToneSubpatchMaximum, sender2.BasePitch);
                        sender2.MinPitch = PitchUtility.GetNy5PlusToneMinPitchByBasePitch(currentNy5PlusDemoSetting.ToneSubpatchMaximum, sender2.BasePitch);
                        sender2.PropertyChanged += PitchSection_PropertyChanged;
                    }
                    else
                    {
                        // Otherwise counts the distinct base pitches over every section of every
                        // instrument, including the sender's new value.
                        List<int> basepitchList = new List<int>();

                        foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                        {
                            foreach (PitchSection p in instrument.PitchSections)
                            {
                                if (!basepitchList.Contains(p.BasePitch))
                                {
                                    basepitchList.Add(p.BasePitch);
                                }
                            }
                        }

                        // More than two distinct values, e.g. 60, 64 and 67, gives a count of 3.
                        // That shows message 81, marks the project dirty and returns with the
                        // sender's bounds unchanged. The new base pitch stays in place.
                        if (basepitchList.Count > 2)
                        {
                            MessageBox.Show((MessageService.GetMessage(81)), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);

                            if (!_currentProject.IsDirty)
                            {
                                _currentProject.IsDirty = true;
                            }

                            return;
                        }
                        else
                        {
                            // Copies the bounds from another section that already uses the same
                            // base pitch. The break only leaves the inner loop, so each instrument
                            // with a match copies again, and the last such instrument decides the
                            // final values.
                            foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                            {
                                foreach (PitchSection p in instrument.PitchSections)
                                {
                                    if (!ReferenceEquals(p, sender2) && p.BasePitch == sender2.BasePitch)
                                    {
                                        sender2.PropertyChanged -= PitchSection_PropertyChanged;
                                        sender2.MinPitch = p.MinPitch;
                                        sender2.MaxPitch = p.MaxPitch;
                                        sender2.PropertyChanged += PitchSection_PropertyChanged;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (!_currentProject.IsDirty)
                    {
                        _currentProject.IsDirty = true;
                    }
                }

                // Reached after every BasePitch change that was not rejected above, so each
                // accepted change marks the project dirty.
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
            #endregion
            #region MaxPitch
            #region Nyquest 5+
            // In a Lite two-subpatch setup, sections that share a base pitch share one range. A
            // new MaxPitch is pushed, together with the sender's MinPitch, to every other section
            // with that base pitch.
            if (e.PropertyName == "MaxPitch")
            {
                Ny5PlusDemoSetting currentNy5PlusDemoSetting = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;

                if ((currentNy5PlusDemoSetting != null) && (currentNy5PlusDemoSetting.Type == ProjectType.Lite) && (currentNy5PlusDemoSetting.ToneSubpatchMaximum == 2))
                {
                    foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                    {
                        foreach (PitchSection p in instrument.PitchSections)
                        {
                            if (!ReferenceEquals(p, sender2) && p.BasePitch == sender2.BasePitch)
                            {
                                // Detaches from the target section, not the sender, so these
                                // writes do not start the MaxPitch or MinPitch branch again for p.
                                p.PropertyChanged -= PitchSection_PropertyChanged;
                                p.MaxPitch = sender2.MaxPitch;
                                p.MinPitch = sender2.MinPitch;
                                p.PropertyChanged += PitchSection_PropertyChanged;
                            }
                        }
                    }
                }

                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }
               
                return;
            }
            #endregion
            #endregion
            #region MinPitch
            #region Nyquest 5+
            // Mirrors the MaxPitch branch. Both bounds are copied whichever one changed, so every
            // section in a base pitch group ends up with the sender's exact range.
            if (e.PropertyName == "MinPitch")
            {
                Ny5PlusDemoSetting currentNy5PlusDemoSetting = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;

                if ((currentNy5PlusDemoSetting != null) && (currentNy5PlusDemoSetting.Type == ProjectType.Lite) && (currentNy5PlusDemoSetting.ToneSubpatchMaximum == 2))
                {
                    foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                    {
                        foreach (PitchSection p in instrument.PitchSections)
                        {
                            if (!ReferenceEquals(p, sender2) && p.BasePitch == sender2.BasePitch)
                            {
                                p.PropertyChanged -= PitchSection_PropertyChanged;
                                p.MaxPitch = sender2.MaxPitch;
                                p.MinPitch = sender2.MinPitch;
                                p.PropertyChanged += PitchSection_PropertyChanged;
                            }
                        }
                    }
                }

                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
            #endregion
            #region SourceFile
            #region Nyquest 4/4+
            if (e.PropertyName == "SourceFile")
            {
                Ny5PlusDemoSetting currentNy5PlusDemoSetting = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;

                // Only a Lite Ny5PlusDemoSetting is validated; all other settings just get the
                // dirty flag below.
                if ((currentNy5PlusDemoSetting == null) || (currentNy5PlusDemoSetting.Type != ProjectType.Lite))
                {
                    //Do nothing.
                }
                else
                {
                    if (currentNy5PlusDemoSetting.ToneSubpatchMaximum == 2)
                    {
                        // Collects the distinct sample rates of all source files. More than two
                        // only triggers warning 78; the new source file is kept.
                        List<double> sampleRates = new List<double>();
                        #region Get All Sample Rates
                        foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                        {
                            foreach (PitchSection p in instrument.PitchSections)
                            {
                                if (!sampleRates.Contains(p.SourceFile.SampleRate))
                                {
                                    sampleRates.Add(p.SourceFile.SampleRate);
                                }
                            }
                        }
                        #endregion

                        if (sampleRates.Count > 2)
                        {
                            System.Windows.Forms.MessageBox.Show(MessageService.GetMessage(78), "Q-MIDI", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                        }
                    }
                    else if (currentNy5PlusDemoSetting.ToneSubpatchMaximum == 4)
                    {
                        // Pairs the first two base pitches with the first sample rate and the last
                        // two with the second. Example: pitches [a,b,c,d] and rates [r0,r1] give
                        // a,b→r0 and c,d→r1. This needs at least four pitches and two rates, and
                        // Dictionary.Add throws if two of the pitches are equal.
                        List<int> basePitches = PitchUtility.GetNy5PlusToneBasePitch(currentNy5PlusDemoSetting.ToneSubpatchMaximum);
                        List<int> sampleRates = PitchUtility.GetNy5PlusTone4SubpatchSampleRates();
                        Dictionary<int, double> map = new Dictionary<int, double>();
                        map.Add(basePitches[0], sampleRates[0]);
                        map.Add(basePitches[1], sampleRates[0]);
                        map.Add(basePitches[2], sampleRates[1]);
                        map.Add(basePitches[3], sampleRates[1]);
                        string message = string.Empty;

                        foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                        {
                            // Per-instrument flag. The first offending section ends both loops, so
                            // at most one message is built for the whole file.
                            bool sampleRateNotWithSameBasePitch = false;

                            foreach (PitchSection p in instrument.PitchSections)
                            {
                                if (map.ContainsKey(p.BasePitch))
                                {
                                    // A known base pitch whose file rate differs from the mapped
                                    // rate produces message 2010. It names the expected rate and
                                    // the two base pitches allowed for it.
                                    if (map[p.BasePitch] != p.SourceFile.SampleRate)
                                    {
                                        sampleRateNotWithSameBasePitch = true;
                                        string basePitchText1 = string.Empty;
                                        string basePitchText2 = string.Empty;

                                        if ((p.BasePitch == basePitches[0]) || (p.BasePitch == basePitches[1]))
                                        {
                                            basePitchText1 = sampleRates[0].ToString();
                                            // Pitch names come from the extended pitch table, e.g.
                                            // "<name of a> or <name of b>".
                                            basePitchText2 = PitchTable.GetPitchStringByIntFromExtendPitchTable(basePitches[0]);
                                            basePitchText2 = basePitchText2 + " or ";
                                            basePitchText2 = basePitchText2 + PitchTable.GetPitchStringByIntFromExtendPitchTable(basePitches[1]);
                                        }
                                        else
                                        {
                                            basePitchText1 = sampleRates[1].ToString();
                                            basePitchText2 = PitchTable.GetPitchStringByIntFromExtendPitchTable(basePitches[2]);
                                            basePitchText2 = basePitchText2 + " or ";
                                            basePitchText2 = basePitchText2 + PitchTable.GetPitchStringByIntFromExtendPitchTable(basePitches[3]);
                                        }

                                        message = MessageService.GetMessage(2010, new string[] { basePitchText1, basePitchText2 });
                                        break;
                                    }
                                    else
                                    {
                                        //Do nothing
                                    }
                                }
                                else
                                {
                                    // A base pitch outside the four allowed ones produces message
                                    // 1050, which lists both permitted sample rates.
                                    sampleRateNotWithSameBasePitch = true;
                                    message = MessageService.GetMessage(1050, new string[] { sampleRates[0].ToString() + " or " + sampleRates[1].ToString() });
                                    break;
                                }
                            }

                            if (sampleRateNotWithSameBasePitch)
                            {
                                break;
                            }
                        }

                        // An empty message means every section matched its mapped rate, or the
                        // file had no sections.
                        if (message != string.Empty)
                        {
                            System.Windows.Forms.MessageBox.Show(message, "Q-MIDI", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                        }
                    }
                }

                // The project is marked dirty whether or not validation passed; the changed source
                // file is never reverted.
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
            #endregion
            #region LoopRange
            #region Nyquest 5+
            // From here on, each recognised property only marks the project dirty and returns,
            // with no Lite-specific checks.
            if (e.PropertyName == "LoopRange")
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
            #endregion
            #region EnvelopeEndTime
            #region Nyquest 5+
            // The three envelope ranges are handled separately but identically.
            if (e.PropertyName == "AttackDecayRange")
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }

            if (e.PropertyName == "SustainRange")
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }

            if (e.PropertyName == "ReleaseRange")
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
            #endregion
            #region SynthesizeWavTime
            #region Nyquest 5+
            if (e.PropertyName == "SynthesizeWavTime")
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }
                return;
            }
            #endregion
            #endregion
            #region ENV
            // Uses the EnvFile constant instead of a literal property name.
            if (e.PropertyName == _envDirectoryName)
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
            #region Mode
            #region Nyquest 5
            if (e.PropertyName == "Mode")
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
            #endregion
            #region Nyquest 4/4+/5/6/7 Encode Algorithm
            // Encode algorithm changes for any of the four families are treated the same way.
            if (e.PropertyName == "NxpEncodeAlgorithm" || e.PropertyName == "Ny5PlusEncodeAlgorithm" || e.PropertyName == "Ny6EncodeAlgorithm" || e.PropertyName == "Ny7EncodeAlgorithm")
            {
                if (!_currentProject.IsDirty)
                {
                    _currentProject.IsDirty = true;
                }

                return;
            }
            #endregion
        }

        /// <summary>
        /// Marks the current project dirty on any timbre property change, without checking the
        /// sender or the property name. It does nothing while no project is loaded.
        /// </summary>
        private void Timbre_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_currentProject == null)
            {
                return;
            }
            if (!_currentProject.IsDirty)
            {
                _currentProject.IsDirty = true;
            }
        }

        #endregion
    }
}
