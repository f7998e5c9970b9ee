/*
 * Edits the current project's list of instrument WAV files and builds chip-specific conversion
 * settings from stored demo configurations. The public methods look up an entry by its exact file
 * path, change the shared InsFiles list, set IsDirty, keep the file watchers in step, and then
 * raise one event describing the change. Each method does nothing when no project is open, except
 * DuplicateInsFileName. The private converters map a loosely typed IDemoConfig, whose options are
 * mostly strings and raw numbers, to a typed setting object. The Get…QMidiConfig builders then
 * turn such a setting into a converter configuration that writes its output next to the project
 * file.
 */
using Nyquest.Core;
using Nyquest.MIDIConverter;
using Nyquest.MIDIConverter.Core;
using Nyquest.QFile;
using Nyquest.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml.Linq;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region Instance methods

        #region Public

        /// <summary>
        /// Removes every listed path that matches an instrument file, then raises
        /// InstrumentFileRemoved once for the whole batch. The event args list only the files
        /// actually removed, in the order their paths were given. A path with no match is skipped.
        /// A path listed twice is removed once, because on its second pass the entry is already
        /// gone.
        /// </summary>
        public void RemoveInsFile(List<string> filePaths)
        {
            if (_currentProject != null)
            {
                // One args object collects the removed files, so subscribers get a single
                // notification instead of one per path.
                InsFileEventArgs args = new InsFileEventArgs();
                foreach (string filePath in filePaths)
                {
                    foreach (WavFile insFile in _currentProject.InsFiles)
                    {
                        // Paths are compared with plain string equality, so a path that differs
                        // only in letter case or separators does not match.
                        if (insFile.FilePath == filePath)
                        {
                            _currentProject.InsFiles.Remove(insFile);
                            this.RemoveInsFileWatcher(filePath);
                            args.InsFiles.Add(insFile);

                            // The break leaves the inner loop right after the Remove call, so
                            // enumeration never goes on over the changed list. It also means only
                            // the first entry with this path is removed.
                            break;
                        }
                    }
                }
                // Setting the dirty flag and raising the event only when something was removed
                // means a call that matches nothing leaves the project clean and silent.
                if (args.InsFiles.Count > 0)
                {
                    _currentProject.IsDirty = true;

                    InstrumentFileRemoved?.Invoke(this, args);
                }
                args = null;
            }
        }

        /// <summary>
        /// Moves the file with the given path to newIndex and raises InstrumentFileIndexChanged
        /// with both the old and the new index. newIndex counts positions in the list after the
        /// item has been taken out. For example, with [A, B, C], moving A to 2 gives [B, C] and
        /// then [B, C, A]. A path with no match does nothing.
        /// </summary>
        public void ChangeInstrumentFileIndex(string filePath, int newIndex)
        {
            if (_currentProject != null)
            {
                foreach (WavFile insFile in _currentProject.InsFiles)
                {
                    if (insFile.FilePath == filePath)
                    {
                        // The old index is taken before removal so the event can report where the
                        // item came from.
                        int oldIndex = _currentProject.InsFiles.IndexOf(insFile);
                        _currentProject.InsFiles.RemoveAt(oldIndex);
                        _currentProject.InsFiles.Insert(newIndex, insFile);
                        // The project is marked dirty and the event fires even when oldIndex
                        // equals newIndex.
                        _currentProject.IsDirty = true;

                        InsFileEventArgs args = new InsFileEventArgs();
                        args.InsFiles = new List<WavFile> { insFile };
                        args.NewIndex = newIndex;
                        args.OldIndex = oldIndex;

                        InstrumentFileIndexChanged?.Invoke(this, args);
                        // Stops the loop at once, because the list has just been changed under the
                        // enumerator.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether any instrument file already has this bare file name, ignoring letter
        /// case and folder. For example, "drum.WAV" matches an entry at C:\a\Drum.wav. A full path
        /// passed in never matches, because only names taken from the stored paths are compared. It
        /// reads _currentProject without a null test, unlike the other public methods.
        /// </summary>
        public bool DuplicateInsFileName(string fileName)
        {
            bool result = false;
            // Both sides are lowered with ToLower, which follows the current culture, before an
            // ordinal string comparison.
            string fName = fileName.ToLower();
            foreach (WavFile insFile in _currentProject.InsFiles)
            {
                string s = Path.GetFileName(insFile.FilePath);
                if (fName == s.ToLower())
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Swaps the instrument at oldFile for a newly opened newFile at the same position, so the
        /// list order is kept. Nothing changes unless oldFile is found, newFile exists on disk, and
        /// OpenWavFile succeeds. InstrumentFileReplaced then carries both the old and the new
        /// WavFile objects.
        /// </summary>
        public void ReplaceInsFile(string oldFile, string newFile)
        {
            if (_currentProject == null)
                return;

            // -1 stays as the "not found" marker when no entry has oldFile as its path.
            int index = -1;
            foreach (WavFile insFile in _currentProject.InsFiles)
            {
                if (insFile.FilePath == oldFile)
                {
                    index = _currentProject.InsFiles.IndexOf(insFile);
                    break;
                }
            }

            if (index != -1 &&
                    System.IO.File.Exists(newFile))
            {
                // The new file is opened before anything is removed, so a failed open returns with
                // the list, dirty flag and watchers all unchanged.
                WavFile insWavFile = OpenWavFile(newFile);
                if (insWavFile == null)
                    return;

                // The watcher for the old path is dropped before the swap, and one for the new
                // path is added after it, so only files in the list stay watched.
                RemoveInsFileWatcher(oldFile);

                // The old object is read before RemoveAt so it can be handed to event subscribers.
                WavFile oldInsFile = _currentProject.InsFiles[index];
                _currentProject.InsFiles.RemoveAt(index);
                _currentProject.InsFiles.Insert(index, insWavFile);
                _currentProject.IsDirty = true;
                AddInsFileWatcher(newFile);

                InsFileEventArgs args = new InsFileEventArgs();
                args.OldFile = oldInsFile;
                args.NewFile = insWavFile;
                InstrumentFileReplaced?.Invoke(this, args);
            }
        }

        #endregion Public

        #region Private

        /// <summary>
        /// Builds a typed NY5+ setting from a demo config. It returns null when the config is not a
        /// Ny5PlusDemoConfig. String options that match no known value leave the matching property
        /// as the new setting object set it. The one exception is PwmCurrent, which always takes
        /// the TryParse result.
        /// </summary>
        private Ny5PlusDemoSetting ConvertNy5PlusDemoSetting(IDemoConfig config)
        {
            Ny5PlusDemoSetting ny5PlusSetting = null;
            if (config is Ny5PlusDemoConfig)
            {
                Ny5PlusDemoConfig ny5PlusConfig = config as Ny5PlusDemoConfig;
                ny5PlusSetting = new Ny5PlusDemoSetting();
                ny5PlusSetting.Name = ny5PlusConfig.Name;
                // "Tone" and "Lite" both become ProjectType.Lite. Any other text, including null
                // or a misspelling, becomes ProjectType.MIDI.
                if (ny5PlusConfig.ProjectType == "Tone" ||
                        ny5PlusConfig.ProjectType == "Lite")
                {
                    ny5PlusSetting.Type = ProjectType.Lite;

                }
                else
                {
                    ny5PlusSetting.Type = ProjectType.MIDI;
                }
                ny5PlusSetting.ToneSubpatchMaximum = ny5PlusConfig.ToneSubpatchMaximum;
                ny5PlusSetting.DynamicAllocation = ny5PlusConfig.DynamicAllocation;
                ny5PlusSetting.Volume = ny5PlusConfig.Volume;
                ny5PlusSetting.SystemClock = ny5PlusConfig.SystemClock;
                ny5PlusSetting.NoiseFilter = ny5PlusConfig.NoiseFilter;

                // VoiceOutput strings are compared exactly and with case. For example, "dac"
                // matches none of the three branches.
                if (ny5PlusConfig.VoiceOutput == "AutoDetect")
                {
                    ny5PlusSetting.VoiceOutput = Ny5PlusVoiceOutput.AutoDetect;
                }
                else if (ny5PlusConfig.VoiceOutput == "DAC")
                {
                    ny5PlusSetting.VoiceOutput = Ny5PlusVoiceOutput.DAC;
                }
                else if (ny5PlusConfig.VoiceOutput == "PWM")
                {
                    ny5PlusSetting.VoiceOutput = Ny5PlusVoiceOutput.PWM;
                }
                PwmCurrent2 pwmCurrent = PwmCurrent2.Normal;
                // The TryParse result is not checked, so pwmCurrent holds whatever TryParse leaves
                // there. A name that does not parse overwrites the Normal start value with the
                // enum's zero value. This generic overload is case-sensitive and also accepts
                // numeric strings.
                Enum.TryParse<PwmCurrent2>(ny5PlusConfig.PwmCurrent, out pwmCurrent);
                ny5PlusSetting.PwmCurrent = pwmCurrent;
                ny5PlusSetting.EnableShiftPitch = ny5PlusConfig.EnableShiftPitch;
                ny5PlusSetting.ShiftSemitone = ny5PlusConfig.ShiftSemitone;
                ny5PlusSetting.LinearVelocity = ny5PlusConfig.LinearVelocity;
                ny5PlusSetting.TimeBase = ny5PlusConfig.TimeBase;
                ny5PlusSetting.TimeInterval = ny5PlusConfig.TimeInterval;
                ny5PlusSetting.DecayTime = ny5PlusConfig.DecayTime;
            }

            return ny5PlusSetting;
        }

        /// <summary>
        /// Builds a typed NY6 setting from a demo config. It returns null for any other config
        /// type. PwmCurrent and VoiceOutput are set only for the exact strings tested here, so
        /// other strings keep the new object's values.
        /// </summary>
        private Ny6DemoSetting ConvertNy6DemoSetting(IDemoConfig config)
        {
            Ny6DemoSetting ny6Setting = null;
            if (config is Ny6DemoConfig)
            {
                Ny6DemoConfig ny6Config = config as Ny6DemoConfig;
                ny6Setting = new Ny6DemoSetting();
                ny6Setting.Name = ny6Config.Name;
                ny6Setting.DynamicAllocation = ny6Config.DynamicAllocation;
                ny6Setting.NoiseFilter = ny6Config.NoiseFilter;
                if (ny6Config.PwmCurrent == "Normal")
                {
                    ny6Setting.PwmCurrent = PwmCurrent.Normal;
                }
                else if (ny6Config.PwmCurrent == "Ultra")
                {
                    ny6Setting.PwmCurrent = PwmCurrent.Ultra;
                }
                ny6Setting.SystemClock = ny6Config.SystemClock;
                if (ny6Config.VoiceOutput == "AutoDetect")
                {
                    ny6Setting.VoiceOutput = Ny6VoiceOutput.AutoDetect;
                }
                else if (ny6Config.VoiceOutput == "DAC")
                {
                    ny6Setting.VoiceOutput = Ny6VoiceOutput.DAC;
                }
                else if (ny6Config.VoiceOutput == "PWM")
                {
                    ny6Setting.VoiceOutput = Ny6VoiceOutput.PWM;
                }
                ny6Setting.Volume = ny6Config.Volume;
                ny6Setting.LinearVelocity = ny6Config.LinearVelocity;
                ny6Setting.TimeBase = ny6Config.TimeBase;
                ny6Setting.TimeInterval = ny6Config.TimeInterval;
                ny6Setting.DecayTime = ny6Config.DecayTime;
            }

            return ny6Setting;
        }

        /// <summary>
        /// Builds a typed NY7A setting from a demo config. It returns null for any other config
        /// type. It follows the same rules as the NY6 conversion and also copies CrossFade.
        /// </summary>
        private Ny7aDemoSetting ConvertNy7aDemoSetting(IDemoConfig config)
        {
            Ny7aDemoSetting ny7aSetting = null;
            if (config is Ny7aDemoConfig)
            {
                Ny7aDemoConfig ny7aConfig = config as Ny7aDemoConfig;
                ny7aSetting = new Ny7aDemoSetting();
                ny7aSetting.Name = ny7aConfig.Name;
                ny7aSetting.DynamicAllocation = ny7aConfig.DynamicAllocation;
                ny7aSetting.NoiseFilter = ny7aConfig.NoiseFilter;
                if (ny7aConfig.PwmCurrent == "Normal")
                {
                    ny7aSetting.PwmCurrent = PwmCurrent.Normal;
                }
                else if (ny7aConfig.PwmCurrent == "Ultra")
                {
                    ny7aSetting.PwmCurrent = PwmCurrent.Ultra;
                }
                ny7aSetting.SystemClock = ny7aConfig.SystemClock;
                // TimeBase is copied here and again further down, and both copies take the same
                // source value.
                ny7aSetting.TimeBase = ny7aConfig.TimeBase;
                if (ny7aConfig.VoiceOutput == "AutoDetect")
                {
                    ny7aSetting.VoiceOutput = Ny7aVoiceOutput.AutoDetect;
                }
                else if (ny7aConfig.VoiceOutput == "DAC")
                {
                    ny7aSetting.VoiceOutput = Ny7aVoiceOutput.DAC;
                }
                else if (ny7aConfig.VoiceOutput == "PWM")
                {
                    ny7aSetting.VoiceOutput = Ny7aVoiceOutput.PWM;
                }
                ny7aSetting.Volume = ny7aConfig.Volume;
                ny7aSetting.CrossFade = ny7aConfig.CrossFade;
                ny7aSetting.LinearVelocity = ny7aConfig.LinearVelocity;
                ny7aSetting.TimeBase = ny7aConfig.TimeBase;
                ny7aSetting.TimeInterval = ny7aConfig.TimeInterval;
                ny7aSetting.DecayTime = ny7aConfig.DecayTime;
            }

            return ny7aSetting;
        }

        /// <summary>
        /// Builds a typed NY7B/C setting from a demo config. It returns null for any other config
        /// type. Unlike the NY6 and NY7A conversions, it copies PushPullGain, and its voice output
        /// accepts only "DAC" or "PushPull", with no AutoDetect or PWM.
        /// </summary>
        private Ny7bcDemoSetting ConvertNy7bcDemoSetting(IDemoConfig config)
        {
            Ny7bcDemoSetting ny7bcSetting = null;
            if (config is Ny7bcDemoConfig)
            {
                Ny7bcDemoConfig ny7bcConfig = config as Ny7bcDemoConfig;
                ny7bcSetting = new Ny7bcDemoSetting();
                ny7bcSetting.Name = ny7bcConfig.Name;
                ny7bcSetting.DynamicAllocation = ny7bcConfig.DynamicAllocation;
                ny7bcSetting.NoiseFilter = ny7bcConfig.NoiseFilter;
                ny7bcSetting.PushPullGain = ny7bcConfig.PushPullGain;
                ny7bcSetting.SystemClock = ny7bcConfig.SystemClock;
                ny7bcSetting.TimeBase = ny7bcConfig.TimeBase;
                if (ny7bcConfig.VoiceOutput == "DAC")
                {
                    ny7bcSetting.VoiceOutput = Ny7bcVoiceOutput.DAC;
                }
                else if (ny7bcConfig.VoiceOutput == "PushPull")
                {
                    ny7bcSetting.VoiceOutput = Ny7bcVoiceOutput.PushPull;
                }
                ny7bcSetting.Volume = ny7bcConfig.Volume;
                ny7bcSetting.CrossFade = ny7bcConfig.CrossFade;
                ny7bcSetting.LinearVelocity = ny7bcConfig.LinearVelocity;
                ny7bcSetting.TimeBase = ny7bcConfig.TimeBase;
                ny7bcSetting.TimeInterval = ny7bcConfig.TimeInterval;
                ny7bcSetting.DecayTime = ny7bcConfig.DecayTime;
            }

            return ny7bcSetting;
        }

        /// <summary>
        /// Builds a typed NY8L setting from a demo config. It copies only Name, the oscillator
        /// frequency and the two tone patch point counts. It returns null for any other config
        /// type.
        /// </summary>
        private Ny8LDemoSetting ConvertNy8LDemoSetting(IDemoConfig config)
        {
            Ny8LDemoSetting ny8LSetting = null;
            if (config is Ny8LDemoConfig)
            {
                Ny8LDemoConfig ny8LConfig = config as Ny8LDemoConfig;
                ny8LSetting = new Ny8LDemoSetting();
                ny8LSetting.Name = ny8LConfig.Name;
                // Only the exact frequencies 62500 through 4000000, each double the one before,
                // map to an oscillator value. Any other number, such as 100000, leaves Oscillator
                // as the new object set it.
                if (ny8LConfig.Oscillator == 62500)
                {
                    ny8LSetting.Oscillator = Ny8LOscillator.Osc_62500;
                }
                else if (ny8LConfig.Oscillator == 125000)
                {
                    ny8LSetting.Oscillator = Ny8LOscillator.Osc_125000;
                }
                else if (ny8LConfig.Oscillator == 250000)
                {
                    ny8LSetting.Oscillator = Ny8LOscillator.Osc_250000;
                }
                else if (ny8LConfig.Oscillator == 500000)
                {
                    ny8LSetting.Oscillator = Ny8LOscillator.Osc_500000;
                }
                else if (ny8LConfig.Oscillator == 1000000)
                {
                    ny8LSetting.Oscillator = Ny8LOscillator.Osc_1000000;
                }
                else if (ny8LConfig.Oscillator == 2000000)
                {
                    ny8LSetting.Oscillator = Ny8LOscillator.Osc_2000000;
                }
                else if (ny8LConfig.Oscillator == 4000000)
                {
                    ny8LSetting.Oscillator = Ny8LOscillator.Osc_4000000;
                }

                // Tone1 and Tone2 accept only 8 or 16 points. Other counts leave the property
                // unchanged.
                if (ny8LConfig.Tone1 == 8)
                {
                    ny8LSetting.Tone1 = Ny8LTonePatchPoint.Point_8;
                }
                else if (ny8LConfig.Tone1 == 16)
                {
                    ny8LSetting.Tone1 = Ny8LTonePatchPoint.Point_16;
                }
                if (ny8LConfig.Tone2 == 8)
                {
                    ny8LSetting.Tone2 = Ny8LTonePatchPoint.Point_8;
                }
                else if (ny8LConfig.Tone2 == 16)
                {
                    ny8LSetting.Tone2 = Ny8LTonePatchPoint.Point_16;
                }

            }

            return ny8LSetting;
        }

        /// <summary>
        /// Builds a typed NX1 setting from a demo config. It returns null for any other config
        /// type. It is the only converter that uses the saved file's version, which changes how
        /// PushPullGain is read. It also forces HighClockFrequency into the set of clocks the
        /// chosen IC body allows.
        /// </summary>
        private Nx1DemoSetting ConvertNxpDemoSetting(IDemoConfig config, Version version)
        {
            Nx1DemoSetting nx1DemoSetting = null;
            if (config is Nx1DemoConfig)
            {
                Nx1DemoConfig nx1DemoConfig = config as Nx1DemoConfig;
                nx1DemoSetting = new Nx1DemoSetting();
                nx1DemoSetting.Name = nx1DemoConfig.Name;

                Nx1IcBody nx1IcBody = Nx1IcBody.NX1OTP;
                // A name that parses sets the IC body directly. The text "NX12FS51A" is not an
                // enum name here and is mapped to NX13FS51A. Any other unparsable text leaves
                // Nx1IcBody as the new setting object set it.
                if (Enum.TryParse<Nx1IcBody>(nx1DemoConfig.IcBody, out nx1IcBody))
                {
                    nx1DemoSetting.Nx1IcBody = nx1IcBody;
                }
                else if (nx1DemoConfig.IcBody == "NX12FS51A")
                {
                    nx1DemoSetting.Nx1IcBody = Nx1IcBody.NX13FS51A;
                }

                nx1DemoSetting.ChannelCount = nx1DemoConfig.ChannelCount;
                // For version 1.0 files, PushPullGain is treated as an index and turned into a
                // gain: 0→2, 1→5, 2→8, and any other value→11. For example, a stored 1 becomes 5.
                // Files of any other version store the value itself, which is copied as is.
                if (version.Major == 1 &&
                        version.Minor == 0)
                {
                    if (nx1DemoConfig.PushPullGain == 0)
                    {
                        nx1DemoSetting.PushPullGain = 2;
                    }
                    else if (nx1DemoConfig.PushPullGain == 1)
                    {
                        nx1DemoSetting.PushPullGain = 5;
                    }
                    else if (nx1DemoConfig.PushPullGain == 2)
                    {
                        nx1DemoSetting.PushPullGain = 8;
                    }
                    else
                    {
                        nx1DemoSetting.PushPullGain = 11;
                    }
                }
                else
                {
                    nx1DemoSetting.PushPullGain = nx1DemoConfig.PushPullGain;
                }

                nx1DemoSetting.HighClockFrequency = nx1DemoConfig.HighClockFrequency;
                // The clock check uses the IC body just resolved, so it must come after the IcBody
                // step.
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS21A ||
                        nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS22B ||
                        nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    // NX11FS21A, NX11FS22B and NX11FS23A accept 16, 32 or 40 MHz, and any other
                    // value becomes 40 MHz. For example, 24000000 becomes 40000000.
                    if (nx1DemoSetting.HighClockFrequency != 16000000 &&
                            nx1DemoSetting.HighClockFrequency != 32000000 &&
                            nx1DemoSetting.HighClockFrequency != 40000000)
                    {
                        nx1DemoSetting.HighClockFrequency = 40000000;
                    }
                }
                else if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX13FM54A ||
                    nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX13FS51A)
                {
                    // NX13FM54A and NX13FS51A also accept 48 MHz, and any other value becomes 48
                    // MHz. IC bodies not named in either branch keep the stored clock unchanged.
                    if (nx1DemoSetting.HighClockFrequency != 16000000 &&
                            nx1DemoSetting.HighClockFrequency != 32000000 &&
                            nx1DemoSetting.HighClockFrequency != 40000000 &&
                            nx1DemoSetting.HighClockFrequency != 48000000)
                    {
                        nx1DemoSetting.HighClockFrequency = 48000000;
                    }
                }

                nx1DemoSetting.SampleRate = nx1DemoConfig.SampleRate;
                nx1DemoSetting.Volume = nx1DemoConfig.Volume;
                nx1DemoSetting.EnableShiftPitch = nx1DemoConfig.EnableShiftPitch;
                nx1DemoSetting.ShiftSemitone = nx1DemoConfig.ShiftSemitone;
                nx1DemoSetting.EnableCpuLoadingAnalysis = nx1DemoConfig.EnableCpuLoadingAnalysis;

                if (nx1DemoConfig.VoiceOutput == "DAC")
                {
                    nx1DemoSetting.VoiceOutput = VoiceOutputModeEnum.DAC;
                }
                else if (nx1DemoConfig.VoiceOutput == "PushPull" ||
                        nx1DemoConfig.VoiceOutput == "Push-Pull")
                {
                    nx1DemoSetting.VoiceOutput = VoiceOutputModeEnum.PushPull;
                }
                else if (nx1DemoConfig.VoiceOutput == "PWM")
                {
                    nx1DemoSetting.VoiceOutput = VoiceOutputModeEnum.PWM;

                }

                PwmCurrent2 pwmType2 = PwmCurrent2.Normal;
                // Unlike the NY5+ conversion, PwmCurrent is assigned only when parsing succeeds,
                // so bad text leaves the setting's own value.
                if (Enum.TryParse<PwmCurrent2>(nx1DemoConfig.PwmCurrent, out pwmType2))
                {
                    nx1DemoSetting.PwmCurrent = pwmType2;
                }

                // Only 16 and 4 are matched. Any other stored impedance, including 0, becomes 8
                // ohm.
                if (nx1DemoConfig.SpeakerImpedance == 16)
                {
                    nx1DemoSetting.SpeakerImpedance = SpeakerImpedance.Ohm_16;
                }
                else if (nx1DemoConfig.SpeakerImpedance == 4)
                {
                    nx1DemoSetting.SpeakerImpedance = SpeakerImpedance.Ohm_4;
                }
                else
                {
                    nx1DemoSetting.SpeakerImpedance = SpeakerImpedance.Ohm_8;
                }

                nx1DemoSetting.CpuLoadingChannelCount = nx1DemoConfig.CpuLoadingChannelCount;
                DataStorage dataStorage = DataStorage.SpiFlash;
                // DataStorage and SpiAccessMode follow the same rule: they are assigned only when
                // the stored name parses.
                if (Enum.TryParse<DataStorage>(nx1DemoConfig.DataStorage, out dataStorage))
                {
                    nx1DemoSetting.DataStorage = dataStorage;
                }

                SpiAccessMode spiAccessMode = SpiAccessMode.Quad;
                if (Enum.TryParse<SpiAccessMode>(nx1DemoConfig.SpiAccessMode, out spiAccessMode))
                {
                    nx1DemoSetting.SpiAccessMode = spiAccessMode;
                }

                nx1DemoSetting.ConvertAllTimbres = nx1DemoConfig.ConvertAllTimbres;
                nx1DemoSetting.Interpolation = nx1DemoConfig.Interpolation;
            }

            return nx1DemoSetting;
        }

        /// <summary>
        /// Picks the converter that matches the runtime type of the config and returns its result.
        /// A null config, or a config type none of the branches names, yields null. The version is
        /// needed only by the NX1 conversion.
        /// </summary>
        private IDemoSetting ConvertDemoSetting(IDemoConfig config, Version version)
        {
            IDemoSetting demoSetting = null;
            if (config != null)
            {
                if (config is Ny5PlusDemoConfig)
                {
                    demoSetting = ConvertNy5PlusDemoSetting(config);
                }
                else if (config is Ny6DemoConfig)
                {
                    demoSetting = ConvertNy6DemoSetting(config);
                }
                else if (config is Ny7aDemoConfig)
                {
                    demoSetting = ConvertNy7aDemoSetting(config);
                }
                else if (config is Ny7bcDemoConfig)
                {
                    demoSetting = ConvertNy7bcDemoSetting(config);
                }
                else if (config is Ny8LDemoConfig)
                {
                    demoSetting = ConvertNy8LDemoSetting(config);
                }
                else if (config is Nx1DemoConfig)
                {
                    demoSetting = ConvertNxpDemoSetting(config, version);
                }
            }

            return demoSetting;
        }

        /// <summary>
        /// Builds the NY5+ converter configuration. Its output stream provider is rooted at the
        /// folder of the current project file, so a project must be open and saved with a path. The
        /// Lite type turns off full MIDI and limits sub-patches to ToneSubpatchMaximum. The MIDI
        /// type leaves those two as the constructor set them.
        /// </summary>
        private NY5PlusQMidiConfig GetNy5PlusQMidiConfig(
            Ny5PlusDemoSetting ny5PlusSettings,
            List<string> midFilePaths, string idbFilePath)
        {
            NY5PlusQMidiConfig ny5PlusQMidiConfig = null;
            string directoryName = Path.GetDirectoryName(_currentProject.FilePath);
            ny5PlusQMidiConfig = new NY5PlusQMidiConfig(midFilePaths, idbFilePath, new FileOutputStreamProvider(directoryName), false);
            if (ny5PlusSettings.Type == ProjectType.Lite)
            {
                ny5PlusQMidiConfig.IsFullMidi = false;
                ny5PlusQMidiConfig.SubPatchLimitCount = ny5PlusSettings.ToneSubpatchMaximum;
            }
            ny5PlusQMidiConfig.EnvelopeDecayTime = ny5PlusSettings.DecayTime;
            ny5PlusQMidiConfig.EnvelopeServiceTime = ny5PlusSettings.TimeInterval;
            ny5PlusQMidiConfig.InitialVolume = ny5PlusSettings.Volume;
            ny5PlusQMidiConfig.NoiseFilter = ny5PlusSettings.NoiseFilter;

            // Voice output is translated between two enums. The setting's zero value maps to DAC,
            // and a value matching none of the branches leaves the converter default.
            if (ny5PlusSettings.VoiceOutput == Ny5PlusVoiceOutput.AutoDetect)
            {
                ny5PlusQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.AutoDetect;
            }
            else if (ny5PlusSettings.VoiceOutput == 0)
            {
                ny5PlusQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.DAC;
            }
            else if (ny5PlusSettings.VoiceOutput == Ny5PlusVoiceOutput.PWM)
            {
                ny5PlusQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.PWM;
            }

            ny5PlusQMidiConfig.DynamicAllocation = ny5PlusSettings.DynamicAllocation;
            // The semitone shift is applied only when enabled and is cast to byte. Otherwise
            // PitchShift keeps its constructor value.
            if (ny5PlusSettings.EnableShiftPitch)
            {
                ny5PlusQMidiConfig.PitchShift = (byte)ny5PlusSettings.ShiftSemitone;
            }

            IToolInfo qmidiInfo;
            double ver;
            // The installed Q-MIDI tool's MainVersion is read as a decimal number. Below 8.2, the
            // older Version_100 MIDI format is chosen. The versions are compared as decimals, so
            // "8.1" and "8.10" both count as 8.1 and are older, while "8.2" is not. If the info is
            // missing or does not parse, the format stays as the constructor set it.
            if (ToolInfoManager.TryGetInfo(ToolId.QMidi, out qmidiInfo))
            {
                if (qmidiInfo != null &&
                            qmidiInfo.Version != null &&
                            double.TryParse(qmidiInfo.Version.MainVersion, out ver))
                {
                    if (ver < 8.2)
                    {
                        ny5PlusQMidiConfig.MidiFormatVersion = Nyquest.MIDIConverter.Core.MidiFormatVersion.Version_100;
                    }
                }
            }

            return ny5PlusQMidiConfig;
        }

        /// <summary>
        /// Builds the NY6 converter configuration, with output next to the project file. It copies
        /// envelope, volume, noise filter, voice output and allocation settings. It has no Lite
        /// mode, pitch shift or format-version step.
        /// </summary>
        private NY6QMidiConfig GetNy6QMidiConfig(
            Ny6DemoSetting ny6Settings,
            List<string> midFilePaths,
            string idbFilePath)
        {
            string directoryName = Path.GetDirectoryName(_currentProject.FilePath);
            NY6QMidiConfig ny6QMidiConfig = new NY6QMidiConfig(midFilePaths, idbFilePath, new FileOutputStreamProvider(directoryName), false);
            ny6QMidiConfig.EnvelopeDecayTime = ny6Settings.DecayTime;
            ny6QMidiConfig.EnvelopeServiceTime = ny6Settings.TimeInterval;
            ny6QMidiConfig.InitialVolume = ny6Settings.Volume;
            ny6QMidiConfig.NoiseFilter = ny6Settings.NoiseFilter;

            if (ny6Settings.VoiceOutput == Ny6VoiceOutput.AutoDetect)
            {
                ny6QMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.AutoDetect;
            }
            else if (ny6Settings.VoiceOutput == 0)
            {
                ny6QMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.DAC;
            }
            else if (ny6Settings.VoiceOutput == Ny6VoiceOutput.PWM)
            {
                ny6QMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.PWM;
            }
            ny6QMidiConfig.DynamicAllocation = ny6Settings.DynamicAllocation;

            return ny6QMidiConfig;
        }

        /// <summary>
        /// Builds a shared NY7 converter configuration and marks it for the NY7A chip series. It
        /// copies envelope, volume, voice output and allocation settings from the NY7A setting.
        /// </summary>
        private NY7QMidiConfig GetNy7aQMidiConfig(
                    Ny7aDemoSetting ny7aSettings,
                    List<string> midFilePaths,
                    string idbFilePath)
        {
            string directoryName = Path.GetDirectoryName(_currentProject.FilePath);
            NY7QMidiConfig ny7aQMidiConfig = new NY7QMidiConfig(midFilePaths, idbFilePath, new FileOutputStreamProvider(directoryName));
            ny7aQMidiConfig.ChipSeries = Nyquest.MIDIConverter.Core.MidiChipSeries.Ny7A;
            ny7aQMidiConfig.EnvelopeDecayTime = ny7aSettings.DecayTime;
            ny7aQMidiConfig.EnvelopeServiceTime = ny7aSettings.TimeInterval;
            ny7aQMidiConfig.InitialVolume = ny7aSettings.Volume;

            if (ny7aSettings.VoiceOutput == Ny7aVoiceOutput.AutoDetect)
            {
                ny7aQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.AutoDetect;
            }
            else if (ny7aSettings.VoiceOutput == 0)
            {
                ny7aQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.DAC;
            }
            else if (ny7aSettings.VoiceOutput == Ny7aVoiceOutput.PWM)
            {
                ny7aQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.PWM;
            }
            ny7aQMidiConfig.DynamicAllocation = ny7aSettings.DynamicAllocation;

            return ny7aQMidiConfig;
        }

        /// <summary>
        /// Builds the shared NY7 converter configuration for the NY7B/C chip series. It also
        /// carries linear velocity, noise filter and the push-pull gain index. The voice output is
        /// either DAC (the zero value) or PushPull. Any other value keeps the converter default.
        /// </summary>
        private NY7QMidiConfig GetNy7bcQMidiConfig(
                    Ny7bcDemoSetting ny7bcSettings,
                    List<string> midFilePaths,
                    string idbFilePath)
        {
            string directoryName = Path.GetDirectoryName(_currentProject.FilePath);
            NY7QMidiConfig ny7bcQMidiConfig = new NY7QMidiConfig(midFilePaths, idbFilePath, new FileOutputStreamProvider(directoryName));
            ny7bcQMidiConfig.ChipSeries = MidiChipSeries.Ny7BC;
            ny7bcQMidiConfig.EnvelopeDecayTime = ny7bcSettings.DecayTime;
            ny7bcQMidiConfig.EnvelopeServiceTime = ny7bcSettings.TimeInterval;
            ny7bcQMidiConfig.InitialVolume = ny7bcSettings.Volume;
            ny7bcQMidiConfig.IsLinearVelocity = ny7bcSettings.LinearVelocity;
            ny7bcQMidiConfig.NoiseFilter = ny7bcSettings.NoiseFilter;
            ny7bcQMidiConfig.PushPullGainIndex = (int)ny7bcSettings.PushPullGain;

            if (ny7bcSettings.VoiceOutput == 0)
            {
                ny7bcQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.DAC;
            }
            else if (ny7bcSettings.VoiceOutput == Ny7bcVoiceOutput.PushPull)
            {
                ny7bcQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.PushPull;
            }

            ny7bcQMidiConfig.DynamicAllocation = ny7bcSettings.DynamicAllocation;

            return ny7bcQMidiConfig;
        }

        /// <summary>
        /// Maps an NX1 IC body to the mask ROM id the converter expects. Any body not listed,
        /// including NX1OTP, falls back to NX11FS10A. NX13FS51A maps to MaskRomId.NX12FS51A, which
        /// mirrors the name mapping in the NX1 setting conversion.
        /// </summary>
        private MaskRomId GetMaskRomId(Nx1IcBody icBody)
        {
            MaskRomId maskRomId = MaskRomId.NX11FS10A;
            switch (icBody)
            {
                case Nx1IcBody.NX11FS21A:
                    maskRomId = MaskRomId.NX11FS21A;
                    break;
                case Nx1IcBody.NX11FS22B:
                    maskRomId = MaskRomId.NX11FS22B;
                    break;
                case Nx1IcBody.NX11FS23A:
                    maskRomId = MaskRomId.NX11FS23A;
                    break;
                case Nx1IcBody.NX13FM54A:
                    maskRomId = MaskRomId.NX13FM54A;
                    break;
                case Nx1IcBody.NX13FS51A:
                    maskRomId = MaskRomId.NX12FS51A;
                    break;
            }

            return maskRomId;
        }

        /// <summary>
        /// Decides the SPI mode used for CPU-loading analysis. Storage other than SPI flash gives
        /// NotUse. SPI flash gives Single, raised to Quad only when Quad is requested and the body
        /// is NX1OTP, NX11FS22B, NX11FS23A or NX13FS51A. For example, NX11FS21A with Quad requested
        /// still gets Single.
        /// </summary>
        private Nyquest.Core.SpiAccessMode GetCpuLoadingSPIAccessMode(Nx1IcBody icBody, DataStorage dataStorage, SpiAccessMode spiAccessMode)
        {
            Nyquest.Core.SpiAccessMode cpuLoadingSPIAccessMode = Nyquest.Core.SpiAccessMode.NotUse;
            if (dataStorage == DataStorage.SpiFlash)
            {
                cpuLoadingSPIAccessMode = Nyquest.Core.SpiAccessMode.Single;
                switch (icBody)
                {
                    case Nx1IcBody.NX1OTP:
                    case Nx1IcBody.NX11FS22B:
                    case Nx1IcBody.NX11FS23A:
                    case Nx1IcBody.NX13FS51A:
                        if (spiAccessMode == SpiAccessMode.Quad)
                        {
                            cpuLoadingSPIAccessMode = Nyquest.Core.SpiAccessMode.Quad;
                        }
                        break;
                }
            }

            return cpuLoadingSPIAccessMode;
        }

        /// <summary>
        /// Builds the NX1 converter configuration, with output next to the project file, for the
        /// mask ROM that matches the IC body. It converts channel count, gain index, sample rate
        /// and clock to int. OTP bodies get the Nx1Otp chip series, and every other body gets
        /// Nx1Mrom. The SPI mode comes from GetCpuLoadingSPIAccessMode.
        /// </summary>
        private NX1QMidiConfig GetNx1QMidiConfig(
                    Nx1DemoSetting nx1Settings,
                    List<string> midFilePaths,
                    string idbFilePath)
        {
            string directoryName = Path.GetDirectoryName(_currentProject.FilePath);
            MaskRomId maskRomId = GetMaskRomId(nx1Settings.Nx1IcBody);
            NX1QMidiConfig nxpQMidiConfig = new NX1QMidiConfig(midFilePaths, idbFilePath, maskRomId, new FileOutputStreamProvider(directoryName), true);
            nxpQMidiConfig.MIDIChannel = nx1Settings.ChannelCount;
            nxpQMidiConfig.NoiseFilter = nx1Settings.NoiseFilter;
            nxpQMidiConfig.PushPullGainIndex = (int)nx1Settings.PushPullGain;
            nxpQMidiConfig.OutputSampleRate = (int)nx1Settings.SampleRate;
            // HighClockFrequency has already been limited by the setting conversion, so for the
            // named bodies this is one of the allowed values.
            nxpQMidiConfig.SystemClock = (int)nx1Settings.HighClockFrequency;
            nxpQMidiConfig.InitialVolume = nx1Settings.Volume;
            // There is no AutoDetect branch here, so a voice output outside DAC, PushPull and PWM
            // keeps the converter default.
            if (nx1Settings.VoiceOutput == VoiceOutputModeEnum.DAC)
            {
                nxpQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.DAC;
            }
            else if (nx1Settings.VoiceOutput == VoiceOutputModeEnum.PushPull)
            {
                nxpQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.PushPull;
            }
            else if (nx1Settings.VoiceOutput == VoiceOutputModeEnum.PWM)
            {
                nxpQMidiConfig.VoiceOutput = Nyquest.MIDIConverter.Core.VoiceOutput.PWM;
            }

            if (nx1Settings.EnableShiftPitch)
            {
                nxpQMidiConfig.PitchShift = (byte)nx1Settings.ShiftSemitone;
            }
            nxpQMidiConfig.EnableCpuLoadingInfo = nx1Settings.EnableCpuLoadingAnalysis;
            if (nx1Settings.Nx1IcBody == Nx1IcBody.NX1OTP)
            {
                nxpQMidiConfig.ChipSeries = MidiChipSeries.Nx1Otp;
            }
            else
            {
                nxpQMidiConfig.ChipSeries = MidiChipSeries.Nx1Mrom;
            }
            nxpQMidiConfig.SPIAccessMode = GetCpuLoadingSPIAccessMode(nx1Settings.Nx1IcBody, nx1Settings.DataStorage, nx1Settings.SpiAccessMode);

            return nxpQMidiConfig;
        }

        /// <summary>
        /// Returns the fixed version 4.60.0.2037, parsed from string constants.
        /// </summary>
        private Version GetToolVersion()
        {
            int major = Convert.ToInt32("4");
            int minor = Convert.ToInt32("60");
            int build = Convert.ToInt32("0");
            int revision = Convert.ToInt32("2037");

            return new Version(major, minor, build, revision);
        }

        /// <summary>
        /// Builds the tool name and version to store with a newly created project file.
        /// </summary>
        private ToolInformation GetNewMprFileToolInformation()
        {
            Q_Midi.ToolInformation toolInformation = new ToolInformation();
            toolInformation.Name = "Q-MIDI";
            toolInformation.Version = GetToolVersion();

            return toolInformation;
        }

        #endregion Private

        #endregion Methods

    }
}
