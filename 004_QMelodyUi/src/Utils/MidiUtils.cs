/*
 * Converts MIDI pitch and patch numbers to names, lays out piano keys, builds enveloped waveforms
 * and rounds tempos to a timebase, all with static methods and fixed tables and no shared mutable
 * state. The name lookups index the tables and return an empty string for any index outside them.
 * The keyboard methods count white keys below a pitch through GetWhiteKeyCount and IsBlackKey, and
 * GetPitchLength combines those positions with GetPitchOffset. CalculatorAdSrWave appends the head
 * samples and then the output of CalculatorTailWave, which repeats the tail samples and scales
 * them by an envelope level that GetEnvelopeLevel interpolates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Nyquest.MIDIConverter.Utils;
using QMelody.Ui.Enum;
using QMelody.Ui.File.Envelope;

namespace QMelody.Ui.Utils
{
    /// <summary>
    /// MIDI 音高、音色名稱、鋼琴鍵盤與包絡/波形的計算
    /// </summary>
    public static class MidiUtils
    {
        #region Name

        /// <summary>
        /// 一個八度的音名 (由 C 開始)
        /// </summary>
        private static readonly string[] MusicAlphabet = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

        /// <summary>
        /// 一個八度內的白鍵 (index 0 = C ... 6 = B)
        /// </summary>
        private static readonly string[] PianoWhiteKeyName = { "C", "D", "E", "F", "G", "A", "B" };

        /// <summary>
        /// 白鍵 index 下方的黑鍵 (C 與 F 下方沒有黑鍵)
        /// </summary>
        private static readonly string[] PianoBlackKeyName = { "", "C#", "D#", "", "F#", "G#", "A#" };

        /// <summary>
        /// General MIDI 音色名稱，index 為音色編號
        /// </summary>
        public static readonly string[] GmPatchName =
        {
            "Acoustic Grand Piano", "Bright Acoustic Piano", "Electric Grand Piano", "Honky-tonk Piano",
            "Electric Piano 1", "Electric Piano 2", "Harpsichord", "Clavi",
            "Celesta", "Glockenspiel", "Music Box", "Vibraphone",
            "Marimba", "Xylophone", "Tubular Bells", "Dulcimer",
            "Drawbar Organ", "Percussive Organ", "Rock Organ", "Church Organ",
            "Reed Organ", "Accordion", "Harmonica", "Tango Accordion",
            "Acoustic Guitar (nylon)", "Acoustic Guitar (steel)", "Electric Guitar (jazz)", "Electric Guitar (clean)",
            "Electric Guitar (muted)", "Overdriven Guitar", "Distortion Guitar", "Guitar harmonics",
            "Acoustic Bass", "Electric Bass (finger)", "Electric Bass (pick)", "Fretless Bass",
            "Slap Bass 1", "Slap Bass 2", "Synth Bass 1", "Synth Bass 2",
            "Violin", "Viola", "Cello", "Contrabass",
            "Tremolo Strings", "Pizzicato Strings", "Orchestral Harp", "Timpani",
            "String Ensemble 1", "String Ensemble 2", "SynthStrings 1", "SynthStrings 2",
            "Choir Aahs", "Voice Oohs", "Synth Voice", "Orchestra Hit",
            "Trumpet", "Trombone", "Tuba", "Muted Trumpet",
            "French Horn", "Brass Section", "SynthBrass 1", "SynthBrass 2",
            "Soprano Sax", "Alto Sax", "Tenor Sax", "Baritone Sax",
            "Oboe", "English Horn", "Bassoon", "Clarinet",
            "Piccolo", "Flute", "Recorder", "Pan Flute",
            "Blown Bottle", "Shakuhachi", "Whistle", "Ocarina",
            "Lead 1 (square)", "Lead 2 (sawtooth)", "Lead 3 (calliope)", "Lead 4 (chiff)",
            "Lead 5 (charang)", "Lead 6 (voice)", "Lead 7 (fifths)", "Lead 8 (bass + lead)",
            "Pad 1 (new age)", "Pad 2 (warm)", "Pad 3 (polysynth)", "Pad 4 (choir)",
            "Pad 5 (bowed)", "Pad 6 (metallic)", "Pad 7 (halo)", "Pad 8 (sweep)",
            "FX 1 (rain)", "FX 2 (soundtrack)", "FX 3 (crystal)", "FX 4 (atmosphere)",
            "FX 5 (brightness)", "FX 6 (goblins)", "FX 7 (echoes)", "FX 8 (sci-fi)",
            "Sitar", "Banjo", "Shamisen", "Koto",
            "Kalimba", "Bag pipe", "Fiddle", "Shanai",
            "Tinkle Bell", "Agogo", "Steel Drums", "Woodblock",
            "Taiko Drum", "Melodic Tom", "Synth Drum", "Reverse Cymbal",
            "Guitar Fret Noise", "Breath Noise", "Seashore", "Bird Tweet",
            "Telephone Ring", "Helicopter", "Applause", "Gunshot"
        };

        /// <summary>
        /// General MIDI 打擊樂名稱 (鍵號 35 ~ 81)
        /// </summary>
        private static readonly string[] GmPercussionName =
        {
            "Acoustic Bass Drum", "Bass Drum 1", "Side Stick", "Acoustic Snare",
            "Hand Clap", "Electric Snare", "Low Floor Tom", "Closed Hi Hat",
            "High Floor Tom", "Pedal Hi-Hat", "Low Tom", "Open Hi-Hat",
            "Low-Mid Tom", "Hi-Mid Tom", "Crash Cymbal 1", "High Tom",
            "Ride Cymbal 1", "Chinese Cymbal", "Ride Bell", "Tambourine",
            "Splash Cymbal", "Cowbell", "Crash Cymbal 2", "Vibraslap",
            "Ride Cymbal 2", "Hi Bongo", "Low Bongo", "Mute Hi Conga",
            "Open Hi Conga", "Low Conga", "High Timbale", "Low Timbale",
            "High Agogo", "Low Agogo", "Cabasa", "Maracas",
            "Short Whistle", "Long Whistle", "Short Guiro", "Long Guiro",
            "Claves", "Hi Wood Block", "Low Wood Block", "Mute Cuica",
            "Open Cuica", "Mute Triangle", "Open Triangle"
        };

        /// <summary>
        /// Key 35 maps to index 0 of the 47 percussion names, so the last key that has a name is 35
        /// + 46 = 81.
        /// </summary>
        private const int GmPercussionFirstKey = 35;

        /// <summary>
        /// 音高的音名，例如 60 為 C4 (0 為 C-1)
        /// </summary>
        public static string GetMusicAlphabet(int pitch)
        {
            // A negative pitch would make the modulo negative and index outside the table, so it
            // returns an empty string.
            if (pitch < 0) return string.Empty;
            // For 60, 60 % 12 = 0 gives "C" and 60 / 12 - 1 = 4, so the result is "C4". Pitch 0
            // gives "C-1" and 61 gives "C#4".
            return $"{MusicAlphabet[pitch % 12]}{pitch / 12 - 1}";
        }

        /// <summary>
        /// 一個八度內第 index 個白鍵的音名
        /// </summary>
        public static string GetPianoWhiteKeyName(int index)
        {
            // An index outside 0 to 6 gives an empty string.
            return index >= 0 && index < PianoWhiteKeyName.Length ? PianoWhiteKeyName[index] : string.Empty;
        }

        /// <summary>
        /// 一個八度內第 index 個白鍵下方黑鍵的音名；沒有黑鍵時為空字串
        /// </summary>
        public static string GetPianoBlackKeyName(int index)
        {
            // Indexes 0 and 3 hold empty strings, so they give the same result as an index outside
            // the table.
            return index >= 0 && index < PianoBlackKeyName.Length ? PianoBlackKeyName[index] : string.Empty;
        }

        /// <summary>
        /// IDB 音色的預設名稱
        /// </summary>
        public static string GetIdbPatchName(PatchType type, int id)
        {
            // Any type other than Percussion uses the instrument names.
            return type == PatchType.Percussion ? GetIdbPercussionName(id) : GetIdbTimbrePatchName(id);
        }

        /// <summary>
        /// IDB 樂器音色的預設名稱 (General MIDI 音色名稱)
        /// </summary>
        public static string GetIdbTimbrePatchName(int id)
        {
            // The table holds 128 names, so ids 0 to 127 have a name and any other id gives an
            // empty string.
            return id >= 0 && id < GmPatchName.Length ? GmPatchName[id] : string.Empty;
        }

        /// <summary>
        /// IDB 打擊樂音色的預設名稱 (General MIDI 打擊樂名稱)；不在鍵號 35 ~ 81 時為空字串
        /// </summary>
        public static string GetIdbPercussionName(int id)
        {
            // For id 35 the index is 0, "Acoustic Bass Drum"; id 34 gives -1 and id 82 gives 47,
            // and both return an empty string.
            var index = id - GmPercussionFirstKey;
            return index >= 0 && index < GmPercussionName.Length ? GmPercussionName[index] : string.Empty;
        }

        #endregion

        #region Pitch

        /// <summary>
        /// 目標音高能否由基音 basePitch、取樣頻率 sampleRate 的聲音播放
        /// </summary>
        public static bool IsSupportPitchRange(SynthesizedMode mode, int sampleRate, int basePitch, int targetPitch)
        {
            // None and UnKnow modes support no pitch at all.
            if (mode == SynthesizedMode.None || mode == SynthesizedMode.UnKnow) return false;
            var range = TimerSourceCalculator.SupportPitchRange(basePitch, sampleRate, 0);
            // A null range from the calculator counts as unsupported.
            if (range == null) return false;
            // Both bounds of the range are inclusive.
            return targetPitch >= range.MinPitch && targetPitch <= range.MaxPitch;
        }

        /// <summary>
        /// 音高的鍵在鋼琴上的位置：其下方白鍵數乘以白鍵寬度，加上 offset
        /// </summary>
        public static double GetPitchPoint(double whiteWidth, int pitch, int octaveCount, double offset)
        {
            // With whiteWidth 20, pitch 62, octaveCount 12 and offset 0, GetWhiteKeyCount gives 5
            // * 7 + 1 = 36, so the result is 720.
            return GetWhiteKeyCount(pitch, octaveCount) * whiteWidth + offset;
        }

        /// <summary>
        /// 鍵的左緣到 GetPitchPoint 位置的距離：黑鍵跨在兩個白鍵之間，為黑鍵寬度的一半；白鍵為 0
        /// </summary>
        public static double GetPitchOffset(double whiteWidth, double blackWidth, int pitch)
        {
            // A black key's position is its centre, so half its width takes it back to the left
            // edge; a white key needs no shift.
            return IsBlackKey(pitch) ? blackWidth / 2 : 0;
        }

        /// <summary>
        /// 由最低音的鍵左緣到最高音的鍵右緣的長度
        /// </summary>
        public static double GetPitchLength(double whiteWidth, double blackWidth, int minPitch, int maxPitch, int octaveCount)
        {
            // Each key's left edge is its point minus its offset, so the length runs from the left
            // edge of the lowest key.
            var left = GetPitchPoint(whiteWidth, minPitch, octaveCount, -GetPitchOffset(whiteWidth, blackWidth, minPitch));
            var maxLeft = GetPitchPoint(whiteWidth, maxPitch, octaveCount, -GetPitchOffset(whiteWidth, blackWidth, maxPitch));
            // With whiteWidth 20, blackWidth 12, pitches 60 to 61 and octaveCount 12, left = 700
            // and maxLeft = 720 - 6 = 714. That gives right = 726 and a length of 26.
            var right = maxLeft + (IsBlackKey(maxPitch) ? blackWidth : whiteWidth);
            return right - left;
        }

        private static bool IsBlackKey(int pitch)
        {
            // The pitch >= 0 check keeps the modulo from producing a negative index. A key is
            // black exactly when its name holds a sharp.
            return pitch >= 0 && MusicAlphabet[pitch % 12].EndsWith("#");
        }

        private static int GetWhiteKeyCount(int pitch, int octaveCount)
        {
            // Pitch 0 or below has no white keys below it.
            if (pitch <= 0) return 0;
            // octaveCount must not be zero, or the division throws. Each whole octave counts as 7
            // white keys.
            var octave = pitch / octaveCount;
            var count = octave * PianoWhiteKeyName.Length;
            // The loop counts the white keys from the start of the pitch's octave up to the pitch,
            // leaving the pitch itself out.
            for (var i = octave * octaveCount; i < pitch; i++)
            {
                if (!IsBlackKey(i)) count++;
            }

            return count;
        }

        #endregion

        #region Envelope And Wave

        /// <summary>
        /// 依步驟與更新間隔重新計算包絡點 (最後一點的 X 為 step * interval 取整後的包絡長度)
        /// </summary>
        public static List<Point> CalculatorEnvelopeList(List<Point> envelopeList, int step, int interval)
        {
            // The result comes from EnvFile.ReCalEnvNodeList.
            return EnvFile.ReCalEnvNodeList(envelopeList, step, interval);
        }

        /// <summary>
        /// 依步驟與更新間隔重新計算包絡點 (最後一點的 X 為 step * interval 取整後的包絡長度)
        /// </summary>
        public static List<System.Drawing.PointF> CalculatorEnvelopeList(List<System.Drawing.PointF> envelopeList, int step, int interval)
        {
            // The float points are widened to double points, passed to the Point overload, and
            // narrowed back to float.
            var points = envelopeList.Select(p => new Point(p.X, p.Y)).ToList();
            return CalculatorEnvelopeList(points, step, interval)
                .Select(p => new System.Drawing.PointF((float)p.X, (float)p.Y)).ToList();
        }

        /// <summary>
        /// 音色尾的波形：包絡的 X 以毫秒計，音色尾的取樣循環播放至包絡結束，振幅乘以包絡值 / 255
        /// </summary>
        public static List<short> CalculatorTailWave(List<short> sampleData, List<Point> envelopeList, int sampleRate)
        {
            var result = new List<short>();
            // A null or empty sample list or envelope gives an empty wave.
            if (sampleData == null || sampleData.Count <= 0) return result;
            if (envelopeList == null || envelopeList.Count <= 0) return result;

            // Envelope X values are milliseconds, so a last point at 2000 with a 16000 Hz rate
            // gives 32000 samples. The cast truncates any fraction.
            var length = (int)(envelopeList.Last().X * sampleRate / 1000);
            var index = 0;
            for (var i = 0; i < length; i++)
            {
                // This is the time of sample i in milliseconds.
                var time = i * 1000.0 / sampleRate;
                // Time only grows, so the segment index only moves forward. It stops at Count - 2
                // so that index + 1 stays a real point, and the search relies on X values in
                // ascending order.
                while (index < envelopeList.Count - 2 && envelopeList[index + 1].X < time)
                {
                    index++;
                }

                var level = GetEnvelopeLevel(envelopeList, index, time);
                // The modulo repeats the tail samples until the envelope ends. A level of 255
                // keeps full amplitude, so a sample of 1000 at level 127.5 becomes 500.
                var value = sampleData[i % sampleData.Count] * level / 255;
                // The value is clamped to the short range before the cast, which then truncates
                // toward zero.
                result.Add((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value)));
            }

            return result;
        }

        /// <summary>
        /// 音色頭加音色尾的波形：音色頭的取樣之後接上依包絡計算的音色尾波形
        /// </summary>
        public static List<short> CalculatorAdSrWave(int sampleRate, List<short> headWaveData, List<short> tailWaveData, List<Point> tailEnvelope)
        {
            var result = new List<short>();
            // A null head is skipped, so the result is only the tail.
            if (headWaveData != null) result.AddRange(headWaveData);
            result.AddRange(CalculatorTailWave(tailWaveData, tailEnvelope, sampleRate));
            return result;
        }

        private static double GetEnvelopeLevel(List<Point> envelopeList, int index, double time)
        {
            var current = envelopeList[index];
            // At or before the current point, or at the last point, the level holds at the current
            // Y.
            if (index + 1 >= envelopeList.Count || time <= current.X) return current.Y;
            var next = envelopeList[index + 1];
            // Past the next point, or when both points share an X, the level is next.Y; this also
            // avoids dividing by zero.
            if (time >= next.X || next.X == current.X) return next.Y;
            // Between (0,255) and (2000,0), time 500 gives 255 + (-255) * 0.25 = 191.25.
            return current.Y + (next.Y - current.Y) * (time - current.X) / (next.X - current.X);
        }

        #endregion

        #region Tempo

        /// <summary>
        /// NY5B/5C 可播放的速度：一拍的長度取整為時基 (每秒 1024、2048 或 4096 個單位) 的整數倍後的速度
        /// </summary>
        public static int GetNy5BcSupportTempo(TimeBaseType timeBase, int tempo)
        {
            // A tempo of zero or below is returned unchanged, which also keeps the division by
            // tempo from running.
            if (tempo <= 0) return tempo;
            int unitsPerSecond;
            switch (timeBase)
            {
                case TimeBaseType.Ms1024:
                    unitsPerSecond = 1024;
                    break;
                case TimeBaseType.Ms4096:
                    unitsPerSecond = 4096;
                    break;
                // Any other timebase uses 2048 units per second.
                default:
                    unitsPerSecond = 2048;
                    break;
            }

            // The beat length in units is rounded to a whole number and is at least 1.
            var beatUnits = Math.Max(1, (int)Math.Round(60.0 * unitsPerSecond / tempo));
            // At tempo 120 with 1024 units, a beat is exactly 512 units, so the tempo stays 120.
            // At tempo 7000, 61440 / 7000 = 8.78 rounds to 9 units, and 61440 / 9 gives 6827.
            return (int)Math.Round(60.0 * unitsPerSecond / beatUnits);
        }

        #endregion
    }
}
