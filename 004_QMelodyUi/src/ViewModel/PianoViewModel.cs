/*
 * Drives the piano under the patch editor: a horizontal keyboard of the 128 MIDI notes, laid out
 * with the white and black key widths that PitchRangeDependency draws the pitch ranges with.
 * Pressing a key plays the patch that UiDataService.ChangePatch last handed on, shifted from its
 * base pitch to the key, once through NAudio (SinglePlayWaveProvider); releasing the key, a new
 * patch or any StopPlayAudioEvent of the service stops it.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using NAudio.Wave;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Model.nAudio;
using QMelody.Ui.Model.Piano;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// 音色試聽鋼琴的 ViewModel
    /// </summary>
    public class PianoViewModel : ViewModelBase
    {
        #region [自定义字段]

        /// <summary>
        /// Keys are numbered 0 to 127, one per MIDI note, and the keyboard width is measured from
        /// key 0 to key 127.
        /// </summary>
        private const int PitchCount = 128;
        /// <summary>
        /// Twelve semitones per octave. UpdatePiano uses it for the key's Index (number / 12 - 1)
        /// and for which white keys show a name (number % 12 == 0).
        /// </summary>
        private const int OctaveCount = 12;
        private const double WhiteKeyHeight = 60;
        private const double BlackKeyHeight = 36;

        private IPatch _patch;
        private ObservableCollection<AbstractKeyboard> _pianoWhiteKeyBoard = new ObservableCollection<AbstractKeyboard>();
        private ObservableCollection<AbstractKeyboard> _pianoBlackKeyBoard = new ObservableCollection<AbstractKeyboard>();
        private RelayCommand<MouseButtonEventArgs> _pianoKeyDownCommand;
        private RelayCommand<MouseButtonEventArgs> _pianoKeyUpCommand;
        /// <summary>
        /// The one player that is sounding now, or null. Play sets it only after Init and Play
        /// succeed, and Stop takes it, stops it and disposes it.
        /// </summary>
        private IWavePlayer _wavePlayer;

        #endregion

        #region [构造函数]

        /// <summary>
        /// The keyboard is built once, here. The three handlers below all call Stop first, so a
        /// note of the old patch or project never keeps sounding.
        /// </summary>
        public PianoViewModel(UiDataService dataService)
        {
            DataService = dataService;
            DataService.ChangedPatch += DataService_ChangedPatch;
            DataService.ChangeProjectSource += DataService_ChangeProjectSource;
            DataService.StopPlayAudioEvent += DataService_StopPlayAudioEvent;
            UpdatePiano();
        }

        #endregion

        #region [Event]

        private void DataService_ChangedPatch(object sender, IPatch patch)
        {
            Stop();
            Patch = patch;
        }

        /// <summary>
        /// Clearing Patch makes Play return at its cast check until ChangedPatch hands on a new
        /// patch.
        /// </summary>
        private void DataService_ChangeProjectSource(object sender)
        {
            Stop();
            Patch = null;
        }

        /// <summary>
        /// The function name is ignored, so any stop request from the service also silences the
        /// piano.
        /// </summary>
        private void DataService_StopPlayAudioEvent(object sender, string functionName)
        {
            Stop();
        }

        #endregion

        #region [Field]

        private UiDataService DataService { get; set; }

        /// <summary>
        /// 白鍵寬度 (與 PitchRangeDependency.PianoWhiteWidth 相同)
        /// </summary>
        public double PianoWhiteWidth { get; } = 20;

        /// <summary>
        /// 黑鍵寬度 (與 PitchRangeDependency.PianoBlackWidth 相同)
        /// </summary>
        public double PianoBlackWidth { get; } = 10;

        /// <summary>
        /// 鍵盤總寬度
        /// </summary>
        public double PianoWidth => MidiUtils.GetPitchLength(PianoWhiteWidth, PianoBlackWidth, 0, PitchCount - 1, OctaveCount);

        /// <summary>
        /// 試聽的音色
        /// </summary>
        public IPatch Patch
        {
            get { return _patch; }
            set
            {
                _patch = value;
                RaisePropertyChanged("Patch");
            }
        }

        /// <summary>
        /// UpdatePiano replaces the whole collection rather than adding to it, so the setter raises
        /// a change for the binding.
        /// </summary>
        public ObservableCollection<AbstractKeyboard> PianoWhiteKeyBoard
        {
            get { return _pianoWhiteKeyBoard; }
            set
            {
                _pianoWhiteKeyBoard = value;
                RaisePropertyChanged("PianoWhiteKeyBoard");
            }
        }

        public ObservableCollection<AbstractKeyboard> PianoBlackKeyBoard
        {
            get { return _pianoBlackKeyBoard; }
            set
            {
                _pianoBlackKeyBoard = value;
                RaisePropertyChanged("PianoBlackKeyBoard");
            }
        }

        #endregion

        #region [Command]

        public ICommand PianoKeyDownCommand
        {
            // Each command is created on first access and then cached, so every binding shares one
            // instance.
            get { return _pianoKeyDownCommand ?? (_pianoKeyDownCommand = new RelayCommand<MouseButtonEventArgs>(PianoKeyDown)); }
        }

        public ICommand PianoKeyUpCommand
        {
            get { return _pianoKeyUpCommand ?? (_pianoKeyUpCommand = new RelayCommand<MouseButtonEventArgs>(PianoKeyUp)); }
        }

        #endregion

        #region [Method]

        private void PianoKeyDown(MouseButtonEventArgs e)
        {
            // The key comes from the DataContext of the element that raised the mouse event. Null
            // arguments, or a source not bound to an AbstractKeyboard, do nothing.
            if ((e?.Source as FrameworkElement)?.DataContext is not AbstractKeyboard keyboard) return;
            Play(keyboard.Number);
        }

        private void PianoKeyUp(MouseButtonEventArgs e)
        {
            // The released key is not checked: any release stops whatever note is playing.
            Stop();
        }

        /// <summary>
        /// Plays the patch at the pitch when the pitch is in the patch's range.
        /// </summary>
        private void Play(int pitch)
        {
            // Stopping first keeps at most one player alive, so a new key press cuts off the
            // previous note.
            Stop();
            // Only AbstractSynthesize patches can sound. A null patch or any other IPatch leaves
            // the key silent.
            var patch = Patch as AbstractSynthesize;
            if (patch == null) return;
            // The range is inclusive at both ends.
            if (pitch < patch.MinPitch || pitch > patch.MaxPitch) return;

            var samples = GetPatchSamples(patch, out var sampleRate);
            // A rate of 0 comes back from GetPatchSamples' null paths, and this check turns it
            // into silence.
            if (samples == null || samples.Count <= 0 || sampleRate <= 0) return;

            // The shift is the distance from the patch's base pitch. Example: base 60 and key 64
            // give +4 semitones; base 60 and key 48 give −12.
            var shiftSamples = ShiftPitch(samples, pitch - patch.BasePitch);
            // The result can be empty when the shift is large. Example: 10 samples shifted up 48
            // semitones give ratio 16, and (int)(10 / 16) = 0.
            if (shiftSamples.Count <= 0) return;

            var provider = new SinglePlayWaveProvider(shiftSamples);
            // Mono at the patch's own rate, so the change in pitch comes from the resampling
            // alone.
            provider.SetWaveFormat(sampleRate, 1);
            try
            {
                // If creating, initialising or starting the output throws, the note is skipped and
                // _wavePlayer stays null.
                var player = new WaveOutEvent();
                player.Init(provider);
                player.Play();
                _wavePlayer = player;
            }
            catch (Exception ex)
            {
                var message = ex.Message;
            }
        }

        private void Stop()
        {
            // The field is cleared before the player is stopped, so a second call made meanwhile
            // finds null. With nothing playing it returns at once.
            var player = _wavePlayer;
            _wavePlayer = null;
            if (player == null) return;
            player.Stop();
            player.Dispose();
        }

        /// <summary>
        /// The samples that the patch sounds: an audio patch's own samples, with its envelope when
        /// it is a tail; a sub-patch's head, tail or head followed by tail.
        /// </summary>
        private List<short> GetPatchSamples(AbstractSynthesize patch, out int sampleRate)
        {
            // Stays 0 on both null returns, which Play rejects.
            sampleRate = 0;
            switch (patch)
            {
                case AudioPatchModel audioPatch:
                    sampleRate = audioPatch.SampleRate;
                    // Only Tail mode runs the samples through the envelope; every other mode plays
                    // the raw SampleData.
                    return audioPatch.Mode == SynthesizedMode.Tail
                        ? MidiUtils.CalculatorTailWave(audioPatch.SampleData, audioPatch.EnvelopeCollection.ToList(), sampleRate)
                        : audioPatch.SampleData;
                case SubPatchModel subPatch:
                    // Both parts are fetched whatever the mode, though each case reads only the
                    // ones it needs.
                    var head = subPatch.GetAudioPatchModel(SynthesizedMode.Head);
                    var tail = subPatch.GetAudioPatchModel(SynthesizedMode.Tail);
                    switch (subPatch.Mode)
                    {
                        case SynthesizedMode.HeadAndTail:
                            // Head and tail are joined and played at the head's rate, so the tail
                            // is treated as having that same rate.
                            sampleRate = head.SampleRate;
                            return MidiUtils.CalculatorAdSrWave(sampleRate, head.SampleData, tail.SampleData, tail.EnvelopeCollection.ToList());
                        case SynthesizedMode.Head:
                            sampleRate = head.SampleRate;
                            return head.SampleData;
                        case SynthesizedMode.Tail:
                            sampleRate = tail.SampleRate;
                            return MidiUtils.CalculatorTailWave(tail.SampleData, tail.EnvelopeCollection.ToList(), sampleRate);
                        default:
                            return null;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resamples by 2^(semitones / 12) with linear interpolation, so the samples played at the
        /// same rate sound that many semitones higher (or lower).
        /// </summary>
        private List<short> ShiftPitch(List<short> samples, int semitones)
        {
            // Ratio is the step through the source per output sample. Example: +12 semitones gives
            // 2, −12 gives 0.5, and 0 gives 1, which is a plain copy.
            var ratio = Math.Pow(2, semitones / 12.0);
            // The length is truncated. Example: 1000 samples at ratio 2 give 500, and at ratio 0.5
            // give 2000.
            var length = (int)(samples.Count / ratio);
            var result = new List<short>(length);
            for (var i = 0; i < length; i++)
            {
                var position = i * ratio;
                var index = (int)position;
                // At or past the last pair there is no index + 1 to blend with, so the last sample
                // is repeated instead of reading past the end.
                if (index >= samples.Count - 1)
                {
                    result.Add(samples[samples.Count - 1]);
                    continue;
                }

                var fraction = position - index;
                // Linear interpolation, truncated toward zero by the cast. Example: samples 100
                // and 200 at position 3.26 give 100 + 100 × 0.26 = 126.
                result.Add((short)(samples[index] + (samples[index + 1] - samples[index]) * fraction));
            }

            return result;
        }

        private void UpdatePiano()
        {
            var whiteKeyBoard = new ObservableCollection<AbstractKeyboard>();
            var blackKeyBoard = new ObservableCollection<AbstractKeyboard>();
            for (var number = 0; number < PitchCount; number++)
            {
                var name = MidiUtils.GetMusicAlphabet(number);
                // A positive offset marks a black key. Its left edge is then pulled back by that
                // offset from the white-key grid point.
                var offset = MidiUtils.GetPitchOffset(PianoWhiteWidth, PianoBlackWidth, number);
                var left = MidiUtils.GetPitchPoint(PianoWhiteWidth, number, OctaveCount, -offset);
                if (offset > 0)
                {
                    // Black key Index follows the same rule as white keys. Example: keys 0–11 get
                    // −1 and key 61 gets 4.
                    blackKeyBoard.Add(new BlackKey
                    {
                        Index = number / OctaveCount - 1,
                        Number = number,
                        Name = name,
                        Left = left,
                        Top = 0,
                        Width = PianoBlackWidth,
                        Height = BlackKeyHeight
                    });
                    continue;
                }

                whiteKeyBoard.Add(new WhiteKey
                {
                    Index = number / OctaveCount - 1,
                    Number = number,
                    Name = name,
                    Left = left,
                    Top = 0,
                    Width = PianoWhiteWidth,
                    Height = WhiteKeyHeight,
                    IsNameVisibility = number % OctaveCount == 0
                });
            }

            // The collections are assigned only once they are fully built, so each binding sees
            // one replacement instead of 128 separate additions.
            PianoWhiteKeyBoard = whiteKeyBoard;
            PianoBlackKeyBoard = blackKeyBoard;
        }

        #endregion
    }
}
