/*
 * Writes the NY5BC demo control script for the configured song list, section by section in one
 * pass: chip options, melody database listing, pin setup, trigger states, song-count symbols, a
 * per-song channel table and a fixed key-handling path. SymbolSongCount and GetChannelTable build
 * the symbol and table text, and the path text refers to them by name (Song_Cnt, Pre_Song_Cnt,
 * Tracks), so both sides must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QMelody.Ui.Data.Midi;
using QMelody.Ui.Data.Track;
using QMelody.Ui.Demo.Config;

namespace QMelody.Ui.Demo
{
    internal class Ny5BcDemo : IDemo
    {
        public bool Export(IDemoConfig demoConfig)
        {
            // Any other config type returns false before a file is created.
            if (!(demoConfig is Ny5BcDemoConfig config))
            {
                return false;
            }
            // FileMode.Create overwrites an existing script, and Encoding.UTF8 makes the writer
            // emit a byte-order mark first.
            using (var writer = new StreamWriter(new FileStream(config.ProjectPath, FileMode.Create), Encoding.UTF8))
            {
                writer.WriteLine(";================================");
                writer.WriteLine(";NY5 MIDI Demo Code");
                writer.WriteLine(";--------------------------------");
                writer.WriteLine(";PA0:Play Now");
                writer.WriteLine(";PA1:Forward Play");
                writer.WriteLine(";PA2:Backward Play");
                writer.WriteLine(";PA3:Pause / Resume");
                writer.WriteLine(";PB0:Stop Play");
                writer.WriteLine(";PB1:Volume + 1");
                writer.WriteLine(";PB2:Volume - 1");
                writer.WriteLine(";");
                writer.WriteLine(";X0:MIDI Index");
                writer.WriteLine(";X1:Total MIDI Count");
                writer.WriteLine(";================================\n");

                writer.WriteLine("[Option]");
                writer.WriteLine("ICBody = NY5C345C");
                writer.WriteLine("Client = NY");
                writer.WriteLine("Voltage = 3.0V");
                writer.WriteLine("PWM Current = Large");
                writer.WriteLine("Clock = 2MHz\n");

                writer.WriteLine();

                writer.WriteLine("[Voice File]\n\n");

                writer.WriteLine("[Melody Database]");
                // Only file names are written. The songs follow as comment lines numbered from M0
                // in list order, e.g. ";M0 = a.mid, 1 Channel" then ";M1 = b.mid, 3 Channel".
                writer.WriteLine(Path.GetFileName(config.MdbFilePath));
                int index = 0;
                List<MidiData> midiList = config.MidiList;
                foreach (var midiData in midiList)
                {
                    writer.WriteLine(
                        $";M{index} = {Path.GetFileName(midiData.FilePath)}, {midiData.OutputChannelCount} Channel");
                    index += 1;
                }

                writer.WriteLine("\n");

                writer.WriteLine("[I/O]");

                writer.WriteLine(";Input Pin");
                writer.WriteLine(";No.   1     2     3     4     5     6     7");
                writer.WriteLine(";Name  PA.0  PA.1  PA.2  PA.3  PB.0  PB.1  PB.2");
                writer.WriteLine(";");
                writer.WriteLine(";Output Pin");
                writer.WriteLine(";No.   1     2     3     4     5     6     7     8     9     10    11    12    13");
                writer.WriteLine(";Name  PB.3  PC.0  PC.1  PC.2  PC.3  PD.0  PD.1  PD.2  PD.3  PE.0  PE.1  PE.2  PE.3");
                writer.WriteLine(";");

                // Seven inputs, PA.0 to PA.3 then PB.0 to PB.2, pull high and trigger on low, in
                // the same order as TR1 to TR7 in IS1 and the key list in the header.
                for (int i = 0; i < 4; i++)
                {
                    writer.WriteLine($"PA.{i} = [Direction:Input, InputType:pull-high, Trigger:low]");
                }

                for (int i = 0; i < 3; i++)
                {
                    writer.WriteLine($"PB.{i} = [Direction:Input, InputType:pull-high, Trigger:low]");
                }

                // This loop runs once, for PB.3. With PC, PD and PE it yields the header's 13
                // outputs, all starting low.
                for (int i = 3; i < 4; i++)
                {
                    writer.WriteLine($"PB.{i} = [Direction:Output, Current:normal, Initial:low, Busy:low]");
                }

                for (int i = 0; i < 4; i++)
                {
                    writer.WriteLine($"PC.{i} = [Direction:Output, Current:normal, Initial:low, Busy:low]");
                }

                for (int i = 0; i < 4; i++)
                {
                    writer.WriteLine($"PD.{i} = [Direction:Output, Current:normal, Initial:low, Busy:low]");
                }

                for (int i = 0; i < 4; i++)
                {
                    writer.WriteLine($"PE.{i} = [Direction:Output, Current:normal, Initial:low, Busy:low]");
                }

                writer.WriteLine("Input_Resistor = weak\n");

                writer.WriteLine("[Input State]");
                writer.WriteLine("IS1:\tTR1    TR2    TR3    TR4    TR5    TR6    TR7\n");

                writer.WriteLine("[Output State]\n");

                writer.WriteLine("[Wave Mark]\n");

                writer.WriteLine("[Melody Mark]\n");

                writer.WriteLine("[Symbol]");
                // The Pre_ symbols hold the count minus one, the last valid index, which Forward
                // Play loads when stepping below zero. With no songs, -1 becomes 0xFFFF.
                var songCountList = SymbolSongCount(midiList.Count);
                foreach (var songCountSymbol in songCountList)
                {
                    writer.WriteLine($"{songCountSymbol}");
                }

                var preSongCountList = SymbolSongCount(midiList.Count - 1);
                foreach (var preSongCountSymbol in preSongCountList)
                {
                    writer.WriteLine($"Pre_{preSongCountSymbol}");
                }

                writer.WriteLine("IndexL = x0");
                writer.WriteLine("IndexH = x1");
                writer.WriteLine("Temp = x2");
                writer.WriteLine("TempoInit = x3");
                writer.WriteLine("TempoCur = x4");
                // Max8 is what a one-byte register holds after decrementing past 0, and the path
                // compares against it to borrow from IndexH.
                writer.WriteLine("Max8 = 0xFF");
                writer.WriteLine("\n");

                writer.WriteLine("[Table]");
                var channelTableList = GetChannelTable(midiList);
                // An empty song list, or a failure in GetChannelTable, leaves the Tracks table out
                // entirely.
                if (channelTableList.Count > 0)
                {
                    writer.WriteLine("Tracks: {\n" + string.Join(",\n", channelTableList) + "\n}");
                }

                writer.WriteLine("\n");

                writer.WriteLine("[ASM]\n");

                writer.WriteLine("[Path]");
                // Power-on zeroes the 16-bit index IndexH:IndexL. TR1 stops a playing melody or
                // else plays the current song. TR2 and TR3 step the index down or up, wrapping
                // between 0 and Song_Cnt minus one. Check_Play loads the song's channel count from
                // Tracks into Temp and switches to a mix split (1: 4,0,0,0; 2: 2,2,0,0; 3 or 4:
                // 1,1,1,1) before PlayMS plays it.
                writer.WriteLine(
                    "PowerOn: IndexL = 0, IndexH = 0, IS1\r\n\r\n;Play Now =======================================================================\r\nTR1: Melody?Stop_PA0, Check_Play\r\nStop_PA0: Stop\r\n\r\n;Forward Play ===================================================================\r\nTR2:\r\n\tStop,\r\n\tIndexL--, IndexL = Max8?{ IndexH-- },\r\n\tIndexL != Max8?Check_Play,\r\n\tIndexH = Max8?{ IndexL = Pre_Song_CntL, IndexH = Pre_Song_CntH },\r\n\tCheck_Play\r\n\r\n;Backward Play ==================================================================\r\nTR3:\r\n\tStop,\r\n\tIndexL++, IndexL = 0?{ IndexH++ },\r\n\tIndexL != Song_CntL?Check_Play, IndexH != Song_CntH?Check_Play,\r\n\tIndexL = 0, IndexH = 0,\r\n\tCheck_Play\r\n\r\n;Pause / Resume =================================================================\r\nTR4: Melody?{ PauseM }:{ ResumeM }\r\n\r\n;Stop ===========================================================================\r\nTR5: Stop\r\n\r\n;Volume + 1 =====================================================================\r\nTR6: Vol++\r\n\r\n;Volume - 1 =====================================================================\r\nTR7: Vol--\r\n\r\n;Check Play =====================================================================\r\nCheck_Play: TableL(Tracks, IndexL, IndexH, Temp), Switch(Temp) = [x, mix_and_play1, mix_and_play2, mix_and_play3, mix_and_play3]\r\nmix_and_play1: MixCtrl(4, 0, 0, 0), play\r\nmix_and_play2: MixCtrl(2, 2, 0, 0), play\r\nmix_and_play3: MixCtrl(1, 1, 1, 1), play\r\nplay: PlayMS(IndexH:IndexL), ReadTempo(TempoInit), WaitMN, Stop");
            }

            return true;
        }

        /// <summary>
        /// Returns the same four-way mix weights that Check_Play uses for a channel count: 1 gives
        /// 4,0,0,0, 2 gives 2,2,0,0, and any other value gives 1,1,1,1.
        /// </summary>
        private string GetUseChannelVolume(int usedChannel)
        {
            switch (usedChannel)
            {
                case 1: return "4,0,0,0";
                case 2: return "2,2,0,0";
                default: return "1,1,1,1";
            }
        }

        /// <summary>
        /// Formats a count as hex symbols for the full value and for its high and low bytes. The
        /// cast to short keeps only the low 16 bits.
        /// </summary>
        private List<string> SymbolSongCount(int midiCount)
        {
            try
            {
                //High Order -> Low Order
                byte[] bigEndianBytes = BitConverter.GetBytes((short)midiCount);
                // Reverse the byte array to convert to big-endian
                Array.Reverse(bigEndianBytes);
                // Convert the byte array to a hexadecimal string
                string hexData = BitConverter.ToString(bigEndianBytes).Replace("-", "");
                // GetBytes returns the low byte first on a little-endian machine, so after the
                // reversal the high byte leads. For example, 300 gives bytes 01 2C and hexData
                // "012C", so Song_CntH = 0x01 and Song_CntL = 0x2C.
                string High = hexData.Substring(0, 2);
                string Low = hexData.Substring(2);
                return new List<string> { $"Song_Cnt = 0x{hexData}", $"Song_CntH = 0x{High}", $"Song_CntL = 0x{Low}" };
            }
            catch (Exception e)
            {
                // Any exception yields an empty list, so Export writes none of that group's
                // symbols.
                var message = e.Message;
                return new List<string>();
            }
        }

        /// <summary>
        /// Packs each song's OutputChannelCount, in list order, into rows of at most 256, matching
        /// the 256 values one IndexL byte can take, and renders each row as "[a,b,...]". For
        /// example, 300 songs give rows of 256 and 44.
        /// </summary>
        private List<string> GetChannelTable(List<MidiData> midiList)
        {
            try
            {
                List<List<int>> classifiedMidiList = new List<List<int>>();
                List<int> useClassification = null;
                foreach (var midiData in midiList)
                {
                    // A full row stops being current, so the next song opens a new one. Rows
                    // appear only when a song needs them.
                    if (useClassification?.Count == 256)
                    {
                        useClassification = null;
                    }

                    if (useClassification == null)
                    {
                        var newClassification = new List<int>();
                        classifiedMidiList.Add(newClassification);
                        useClassification = newClassification;
                    }

                    useClassification.Add(midiData.OutputChannelCount);
                }

                var resultList = new List<string>();
                foreach (var classifiedMidi in classifiedMidiList)
                {
                    resultList.Add("[" + String.Join(",", classifiedMidi) + "]");
                }

                return resultList;
            }
            catch (Exception e)
            {
                // On any exception the whole table is dropped.
                var error = e.Message;
                return new List<string>();
            }
        }
    }
}
