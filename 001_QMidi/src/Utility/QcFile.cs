/*
 * Writes demo-program text files from a QMidiProject's current demo setting. Each public method
 * creates or overwrites the target path as UTF-8 and writes sections in a fixed order: a commented
 * header, an [Option] block chosen per setting type, a data-source section naming a melody or SPI
 * file, a commented list of the selected MIDI files, pin I/O definitions, and a [Path] script that
 * maps trigger keys to play, step, pause, stop, volume and tempo actions. GenerateDemoQcFile
 * covers the Ny5Plus, Ny6, Ny7a, Ny7bc and Nx1 setting types and emits the song count as high and
 * low bytes. GenerateNx1DemoQcFile and GenerateMyNx1DemoQc write only for an Nx1DemoSetting and
 * use a 16-bit or an 8-bit index variable instead; the first also reads installed tool versions
 * through ToolInfoManager. No state is kept between calls, and the order of selected files fixes
 * the song index numbers written.
 */
using Nyquest.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Q_Midi.SharedComponent.Utility;


namespace Q_Midi.Utility
{
    class QcFile
    {
        /// <summary>
        /// Demo params generate.
        /// </summary>
        /// <param name="qcFilePath">The qc file path.</param>
        /// <param name="md3FilePath">The md3 file path.</param>
        public static void GenerateDemoQcFile(string qcFilePath, string md3FilePath, QMidiProject project)
        {
            // Returns before the file system is touched when there is no project or no current
            // demo setting, so no file is created or truncated then. Every branch below reads this
            // one setting object, and its runtime type picks each option.
            if (project == null || project.DemoSettings.Current == null)
                return;
            IDemoSetting demoSetting = project.DemoSettings.Current;
            // FileMode.Create truncates any existing file at qcFilePath, and Encoding.UTF8 writes
            // a byte-order mark before the first line. The writer is closed only at the end of the
            // method.
            StreamWriter stream = new StreamWriter(
                new FileStream(qcFilePath, FileMode.Create), Encoding.UTF8);

            stream.WriteLine(";===================================================");
            // The title label depends on the setting type. Ny7aDemoSetting and Ny7bcDemoSetting
            // share one label, and an Nx1DemoSetting matches no branch, so its title keeps only
            // the semicolon and the fixed suffix.
            string demoName = string.Empty;
            if (demoSetting is Ny5PlusDemoSetting)
                demoName = "NY5+";
            else if (demoSetting is Ny6DemoSetting)
                demoName = "NY6";
            else if (demoSetting is Ny7aDemoSetting || demoSetting is Ny7bcDemoSetting)
                demoName = "NY7";
            demoName = ";" + demoName + " Q-MIDI Demo Code";
            stream.WriteLine(demoName);
            stream.WriteLine(";---------------------------------------------------");
            // These header lines are the same fixed text for every setting type and are not
            // derived from the code that writes the pin and path sections below.
            stream.WriteLine(";PA0:Play Now");
            stream.WriteLine(";PA1:Forward Play");
            stream.WriteLine(";PA2:Backward Play");
            stream.WriteLine(";PA3:Pause / Resume");
            stream.WriteLine(";PB0:Stop Play");
            stream.WriteLine(";PB1:Volume + 1");
            stream.WriteLine(";PB2:Volume - 1");
            stream.WriteLine(";PB3:Tempo Increasing / Tempo Reset");
            stream.WriteLine(";");
            // The Song_Cnt and Pre_Song_Cnt symbols named here get their values in the [Symbol]
            // section, computed from the number of selected MIDI files.
            stream.WriteLine(";Song_Cnt:Total MIDI Count");
            stream.WriteLine(";Song_CntH:Song_Cnt High Byte");
            stream.WriteLine(";Song_CntL:Song_Cnt Low Byte");
            stream.WriteLine(";Pre_Song_Cnt:Total MIDI Count - 1");
            stream.WriteLine(";Pre_Song_CntH:Pre_Song_Cnt High Byte");
            stream.WriteLine(";Pre_Song_CntL:Pre_Song_Cnt Low Byte");
            stream.WriteLine(";===================================================");

            // WinNyIDE Usage:
            stream.WriteLine("[Option]");
            // icBody starts from the same value the Ny7bcDemoSetting branch assigns. An
            // Nx1DemoSetting has no branch here and keeps that initial value.
            string icBody = "NY7C345A";
            if (demoSetting is Ny5PlusDemoSetting)
                icBody = "NY5Q342A";
            else if (demoSetting is Ny6DemoSetting)
                icBody = "NY6C345A";
            else if (demoSetting is Ny7aDemoSetting)
                icBody = "NY7A065A";
            else if (demoSetting is Ny7bcDemoSetting)
                icBody = "NY7C345A";
            stream.WriteLine("ICBody = " + icBody);
            stream.WriteLine("Client = Quaneno");
            // Only an Nx1DemoSetting gets the 4.5V line; all four Ny setting types get 3.0V.
            if (demoSetting is Nx1DemoSetting)
                stream.WriteLine("Voltage = 4.5V");
            else
                stream.WriteLine("Voltage = 3.0V");
            // Each setting type has its own VoiceOutput enum, so the mapping is repeated per type.
            // Ny5Plus, Ny6 and Ny7a map AutoDetect and any unlisted value to "PWM + DAC". Ny7bc
            // and Nx1 fall back to "Push-Pull". Any other setting type throws
            // ArgumentOutOfRangeException here, after the header and the first [Option] lines are
            // already written.
            string outputMode = string.Empty;
            if (demoSetting is Ny5PlusDemoSetting)
            {
                var ny5DemoSetting = demoSetting as Ny5PlusDemoSetting;
                if (ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.AutoDetect)
                { outputMode = "PWM + DAC"; }
                else if (ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.DAC)
                { outputMode = "DAC"; }
                else if (ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.PWM)
                { outputMode = "PWM"; }
                else
                { outputMode = "PWM + DAC"; }
            }
            else if (demoSetting is Ny6DemoSetting)
            {
                var ny6DemoSetting = demoSetting as Ny6DemoSetting;
                if (ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.AutoDetect)
                { outputMode = "PWM + DAC"; }
                else if (ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.DAC)
                { outputMode = "DAC"; }
                else if (ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.PWM)
                { outputMode = "PWM"; }
                else
                { outputMode = "PWM + DAC"; }
            }
            else if (demoSetting is Ny7aDemoSetting)
            {
                var ny7aDemoSetting = demoSetting as Ny7aDemoSetting;
                if (ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.AutoDetect)
                { outputMode = "PWM + DAC"; }
                else if (ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.DAC)
                { outputMode = "DAC"; }
                else if (ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.PWM)
                { outputMode = "PWM"; }
                else
                { outputMode = "PWM + DAC"; }
            }
            else if (demoSetting is Ny7bcDemoSetting)
            {
                var ny7bcDemoSetting = demoSetting as Ny7bcDemoSetting;
                if (ny7bcDemoSetting.VoiceOutput == Ny7bcVoiceOutput.DAC)
                { outputMode = "DAC"; }
                else if (ny7bcDemoSetting.VoiceOutput == Ny7bcVoiceOutput.PushPull)
                { outputMode = "Push-Pull"; }
                else
                { outputMode = "Push-Pull"; }
            }
            else if (demoSetting is Nx1DemoSetting)
            {
                var nx1DemoSetting = demoSetting as Nx1DemoSetting;
                if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.DAC)
                { outputMode = "DAC"; }
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PushPull)
                { outputMode = "Push-Pull"; }
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PWM)
                { outputMode = "PWM"; }
                else
                { outputMode = "Push-Pull"; }
            }
            else
                throw new ArgumentOutOfRangeException();
            stream.WriteLine("Voice Output = " + outputMode);
            // The PWM Current line appears only when the output can drive PWM, meaning AutoDetect
            // or PWM. For DAC or push-pull output the line is left out.
            if (demoSetting is Ny5PlusDemoSetting)
            {
                var ny5DemoSetting = demoSetting as Ny5PlusDemoSetting;
                if (ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.AutoDetect ||
                    ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.PWM)
                {
                    // The text is PwmCurrent.ToString(), so its wording follows that member's
                    // type; an enum gives its member name.
                    string outputCurrent = ny5DemoSetting.PwmCurrent.ToString();
                    stream.WriteLine("PWM Current = " + outputCurrent);
                }
            }
            else if (demoSetting is Ny6DemoSetting || demoSetting is Ny7aDemoSetting)
            {
                // outputCurrent stays empty unless one of the two casts below succeeds with an
                // AutoDetect or PWM output. Each `as` cast yields null for the other type, so at
                // most one block assigns, and the empty string suppresses the line.
                string outputCurrent = string.Empty;
                var ny6DemoSetting = demoSetting as Ny6DemoSetting;
                if (ny6DemoSetting != null)
                {
                    if (ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.AutoDetect ||
                        ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.PWM)
                        outputCurrent = ny6DemoSetting.PwmCurrent.ToString();
                }
                var ny7aDemoSetting = demoSetting as Ny7aDemoSetting;
                if (ny7aDemoSetting != null)
                {
                    if (ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.AutoDetect ||
                        ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.PWM)
                        outputCurrent = ny7aDemoSetting.PwmCurrent.ToString();
                }

                if (outputCurrent != string.Empty)
                {
                    stream.WriteLine("PWM Current = " + outputCurrent);
                }
            }
            // Only Ny7bc in push-pull mode writes a Gain line. The outer test also admits
            // Nx1DemoSetting, but nothing inside it matches Nx1, so Nx1 writes no Gain line here.
            if (demoSetting is Ny7bcDemoSetting || demoSetting is Nx1DemoSetting)
            {
                if (demoSetting is Ny7bcDemoSetting)
                {
                    var ny7bcDemoSetting = demoSetting as Ny7bcDemoSetting;
                    if (ny7bcDemoSetting.VoiceOutput == Ny7bcVoiceOutput.PushPull)
                    {
                        // Gain index to percentage: 0 gives 50%, 1 gives 66%, 2 gives 83%, and 3
                        // or any other value keeps the initial 100%.
                        string gain = "100%";
                        if (ny7bcDemoSetting.PushPullGain == 0) { gain = "50%"; }
                        else if (ny7bcDemoSetting.PushPullGain == 1) { gain = "66%"; }
                        else if (ny7bcDemoSetting.PushPullGain == 2) { gain = "83%"; }
                        else if (ny7bcDemoSetting.PushPullGain == 3) { gain = "100%"; }
                        stream.WriteLine("Gain = " + gain);
                    }
                }
            }
            if (demoSetting is Ny7aDemoSetting || demoSetting is Ny7bcDemoSetting)
            {
                // Only a SystemClock of exactly 2000000 produces "2M". 4000000 and every other
                // value give "4M", for both Ny7 types.
                string clock = "4M";
                if (demoSetting is Ny7aDemoSetting)
                {
                    var ny7aDemoSetting = demoSetting as Ny7aDemoSetting;
                    if (ny7aDemoSetting.SystemClock == 4000000)
                        clock = "4M";
                    else if (ny7aDemoSetting.SystemClock == 2000000)
                        clock = "2M";
                    else
                        clock = "4M";
                }
                else if (demoSetting is Ny7bcDemoSetting)
                {
                    var ny7bcDemoSetting = demoSetting as Ny7bcDemoSetting;
                    if (ny7bcDemoSetting.SystemClock == 4000000)
                        clock = "4M";
                    else if (ny7bcDemoSetting.SystemClock == 2000000)
                        clock = "2M";
                    else
                        clock = "4M";
                }
                stream.WriteLine("Clock = " + clock);
            }
            else if (demoSetting is Nx1DemoSetting)
            {
                // For an Nx1DemoSetting, clock lines are written only when the body is
                // Nx1IcBody.NX1OTP; other Nx1 bodies get none in this method.
                var nx1DemoSetting = demoSetting as Nx1DemoSetting;
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX1OTP)
                {
                    // The cast to int truncates: 16000000 gives 16 and "16MHz", and any fraction
                    // of a megahertz is dropped.
                    int hz = (int)(nx1DemoSetting.HighClockFrequency / 1000000);
                    string clock = hz.ToString() + "MHz";
                    stream.WriteLine("System_Clock = " + clock);
                    stream.WriteLine("High_Clock_Source = INT");
                    stream.WriteLine("Low_Clock_Source = INT");
                }
            }
            else if (demoSetting is Ny5PlusDemoSetting)
            {
                //固定2MHz
                stream.WriteLine("Clock = 2MHz");
            }
            //NX1 無此設定參數
            if (!(demoSetting is Nx1DemoSetting) && !(demoSetting is Ny5PlusDemoSetting))
            {
                // TimeBase is written only for Ny6, Ny7a and Ny7bc; both Nx1 and Ny5Plus fail the
                // test above.
                stream.WriteLine("TimeBase = 0.256ms");
            }
            if (demoSetting is Ny7aDemoSetting || demoSetting is Ny7bcDemoSetting)
            {
                // Package_Test is written only for the two Ny7 setting types.
                stream.WriteLine("Package_Test = Disable");
            }

            stream.WriteLine();
            stream.WriteLine("[Melody Database]");
            // Only the file-name part of md3FilePath is written; the directory is dropped, and the
            // file itself is never opened here.
            string md3Name = Path.GetFileName(md3FilePath);
            stream.WriteLine(md3Name);
            // The lines between this marker and the closing marker all start with ';', echoing the
            // chosen settings as comment text in the same style as the header.
            stream.WriteLine(";<< Option --------------------------------------->>");

            // Each Ny setting type has its own echo block. An Nx1DemoSetting matches none of them,
            // so its Option block is empty.
            if (demoSetting is Ny5PlusDemoSetting)
            {
                var ny5DemoSetting = demoSetting as Ny5PlusDemoSetting;

                string dynamicAllocation = "On";
                if (!ny5DemoSetting.DynamicAllocation)
                { dynamicAllocation = "Off"; }
                stream.WriteLine(";Dynamic Allocation = " + dynamicAllocation);

                // The pitch-shift range line is written only when shifting is enabled, and only
                // the Ny5Plus block writes it in this method.
                if (ny5DemoSetting.EnableShiftPitch)
                {
                    stream.WriteLine(";MIDI Pitch Shift Range = ±" + ny5DemoSetting.ShiftSemitone + " semitones");
                }
                stream.WriteLine(";Initial Volume = " + ny5DemoSetting.Volume);

                // AutoDetect is echoed as "DAC + PWM" here, and the current comes from the same
                // PwmCurrent.ToString() as in [Option]. A VoiceOutput value outside the three
                // tested writes no voice-output echo.
                if (ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.AutoDetect ||
                    ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.PWM)
                {
                    string mode = "DAC + PWM";
                    if (ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.PWM)
                    { mode = "PWM"; }
                    stream.WriteLine(";Voice Output = " + mode);
                    stream.WriteLine(";PWM Current = " + ny5DemoSetting.PwmCurrent);
                }
                else if (ny5DemoSetting.VoiceOutput == Ny5PlusVoiceOutput.DAC)
                {
                    stream.WriteLine(";Voice Output = DAC");
                }
                // The Ny5Plus clock echo is fixed text and matches the fixed Clock line written in
                // [Option].
                stream.WriteLine(";Clock = 2MHz");
            }
            else if (demoSetting is Ny6DemoSetting)
            {
                var ny6DemoSetting = demoSetting as Ny6DemoSetting;

                string dynamicAllocation = "On";
                if (!ny6DemoSetting.DynamicAllocation)
                { dynamicAllocation = "Off"; }
                stream.WriteLine(";Dynamic Allocation = " + dynamicAllocation);

                stream.WriteLine(";Initial Volume = " + ny6DemoSetting.Volume);

                if (ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.AutoDetect ||
                    ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.PWM)
                {
                    string mode = "DAC + PWM";
                    if (ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.PWM)
                    { mode = "PWM"; }
                    stream.WriteLine(";Voice Output = " + mode);

                    // Ny6 echoes the current as one of two words: only PwmCurrent.Ultra gives
                    // "Ultra", and every other value gives "Normal". The [Option] line above uses
                    // ToString instead.
                    string current = "Normal";
                    if (ny6DemoSetting.PwmCurrent == PwmCurrent.Ultra)
                    { current = "Ultra"; }
                    stream.WriteLine(";PWM Current = " + current);
                }
                else if (ny6DemoSetting.VoiceOutput == Ny6VoiceOutput.DAC)
                {
                    stream.WriteLine(";Voice Output = DAC");
                }
            }
            else if (demoSetting is Ny7aDemoSetting)
            {
                var ny7aDemoSetting = demoSetting as Ny7aDemoSetting;

                string dynamicAllocation = "On";
                if (!ny7aDemoSetting.DynamicAllocation)
                { dynamicAllocation = "Off"; }
                stream.WriteLine(";Dynamic Allocation = " + dynamicAllocation);

                stream.WriteLine(";Initial Volume = " + ny7aDemoSetting.Volume);
                // SystemClock is divided by one million before formatting, so 4000000 writes
                // "4MHz" and 2000000 writes "2MHz".
                double hz = ny7aDemoSetting.SystemClock / 1000000;
                string clock = hz.ToString() + "MHz";
                stream.WriteLine(";System Clock = " + clock);

                if (ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.AutoDetect ||
                    ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.PWM)
                {
                    string mode = "DAC + PWM";
                    if (ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.PWM)
                    { mode = "PWM"; }
                    stream.WriteLine(";Voice Output = " + mode);

                    // Same two-word mapping as the Ny6 block: only PwmCurrent.Ultra echoes
                    // "Ultra", and anything else echoes "Normal".
                    string current = "Normal";
                    if (ny7aDemoSetting.PwmCurrent == PwmCurrent.Ultra)
                    { current = "Ultra"; }
                    stream.WriteLine(";PWM Current = " + current);
                }
                else if (ny7aDemoSetting.VoiceOutput == Ny7aVoiceOutput.DAC)
                {
                    stream.WriteLine(";Voice Output = DAC");
                }
            }
            else if (demoSetting is Ny7bcDemoSetting)
            {
                var ny7bcDemoSetting = demoSetting as Ny7bcDemoSetting;

                string dynamicAllocation = "On";
                if (!ny7bcDemoSetting.DynamicAllocation)
                { dynamicAllocation = "Off"; }
                stream.WriteLine(";Dynamic Allocation = " + dynamicAllocation);

                stream.WriteLine(";Initial Volume = " + ny7bcDemoSetting.Volume);
                // Same division as the Ny7a block; 2000000 gives "2MHz".
                double hz = ny7bcDemoSetting.SystemClock / 1000000;
                string clock = hz.ToString() + "MHz";
                stream.WriteLine(";System Clock = " + clock);

                if (ny7bcDemoSetting.VoiceOutput == Ny7bcVoiceOutput.DAC)
                {
                    stream.WriteLine(";Voice Output = DAC");
                }
                else if (ny7bcDemoSetting.VoiceOutput == Ny7bcVoiceOutput.PushPull)
                {
                    stream.WriteLine(";Voice Output = Push-Pull");
                    // The echoed output volume goes through PushPullIndexToPercentage, while the
                    // [Option] Gain line uses its own ladder. Both map 0, 1 and 2 to 50, 66 and 83
                    // and the rest to 100; for example, gain 1 gives 66, written as "66%".
                    double gain = PushPullIndexToPercentage(ny7bcDemoSetting.PushPullGain);
                    string gainPercentage = gain.ToString() + "%";
                    stream.WriteLine(";Output Volume = " + gainPercentage);
                }
            }
            stream.WriteLine(";<< MIDI ----------------------------------------->>");

            // NY5+、NY6、NY7A、NY7B/C DEMO CODE支援MIDI、.midPack檔。
            // 不支援.realpower檔

            int fileIndex = 0;
            // Numbering covers loose MidFiles first, then the files inside each MidPackFile in
            // order, skipping unselected ones. For example, two selected loose files and one
            // selected pack file get indices 0, 1 and 2. The count below uses the same selection
            // rule, so the last index is the song count minus one.
            foreach (var midFile in project.MidFiles)
            {
                if (midFile.IsSelected)
                {
                    // Each entry is a comment line made of ';', the '\x4D' character, the running
                    // index, " = " and the file name.
                    stream.WriteLine(";" + '\x4D' + fileIndex.ToString() + " = " + midFile.FileName);
                    fileIndex++;
                }
            }
            foreach (var midPackFile in project.MidPackFiles)
            {
                foreach (var midFile in midPackFile.MidFiles)
                {
                    if (midFile.IsSelected)
                    {
                        stream.WriteLine(";" + '\x4D' + fileIndex.ToString() + " = " + midFile.FileName);
                        fileIndex++;
                    }
                }
            }
            stream.WriteLine(";<<----------------------------------------------->>");

            stream.WriteLine();
            stream.WriteLine("[Symbol]");
            // midCnt repeats the selection walk above, so it equals the number of entries just
            // listed. With no selected files it is zero.
            int midCnt = 0;
            foreach (var midFile in project.MidFiles)
            {
                if (midFile.IsSelected)
                    midCnt = midCnt + 1;
            }
            foreach (var midPackFile in project.MidPackFiles)
            {
                foreach (var midFile in midPackFile.MidFiles)
                {
                    if (midFile.IsSelected)
                        midCnt = midCnt + 1;
                }
            }
            // The count is cast to a 16-bit value, turned into bytes and reversed so the high byte
            // comes first on a little-endian machine, then printed as four hex digits. For
            // example, 5 files give bytes 05 00, reversed to 00 05 and printed as "0005", so
            // Song_Cnt = 0x0005, Song_CntH = 0x00 and Song_CntL = 0x05. The unchecked cast keeps
            // the low 16 bits, so counts up to 65535 print as their hex value.
            byte[] songCnt = BitConverter.GetBytes(((short)midCnt));
            Array.Reverse(songCnt);
            string songHex = BitConverter.ToString(songCnt).Replace("-", string.Empty);
            string songH = "0x" + songHex.Substring(0, 2);
            string songL = "0x" + songHex.Substring(2, 2);
            stream.WriteLine("Song_Cnt = 0x" + songHex);
            stream.WriteLine("Song_CntH = " + songH);
            stream.WriteLine("Song_CntL = " + songL);
            // Pre_Song_Cnt is the index of the last song, which is the count minus one, clamped at
            // zero. Five files give 0x0004; zero files and one file both give 0x0000.
            if (midCnt - 1 >= 0) //0、1都是第一個播放
                midCnt--;
            else
                midCnt = 0;
            // Same high-byte-first hex formatting as Song_Cnt, applied to the decremented count.
            byte[] preSongCnt = BitConverter.GetBytes(((short)midCnt));
            Array.Reverse(preSongCnt);
            string preSongHex = BitConverter.ToString(preSongCnt).Replace("-", string.Empty);
            string preHex = "0x" + preSongHex.Substring(0, 2);
            string preHexCnt = "0x" + preSongHex.Substring(2, 2);
            stream.WriteLine("Pre_Song_Cnt = 0x" + preSongHex);
            stream.WriteLine("Pre_Song_CntH = " + preHex);
            stream.WriteLine("Pre_Song_CntL = " + preHexCnt);
            stream.WriteLine();
            // Max8 (0xFF) is the value the Forward Play path compares a byte against after
            // decrementing, to detect that it wrapped below zero.
            stream.WriteLine("Max8 = 0xFF");
            stream.WriteLine("BitWidth = 8");
            stream.WriteLine("MaxL = x2");
            stream.WriteLine("MaxH = x3");
            stream.WriteLine("IndexL = x0");
            stream.WriteLine("IndexH = x1");
            stream.WriteLine("TempoCur = x2");

            stream.WriteLine();
            stream.WriteLine("[I/O]");
            stream.WriteLine(";Input Pin");
            stream.WriteLine(";No.   1      2      3      4      5      6      7      8");
            stream.WriteLine(";Name  PA.0   PA.1   PA.2   PA.3   PB.0   PB.1   PB.2   PB.3");
            stream.WriteLine(";Key   TR1    TR2    TR3    TR4    TR5    TR6    TR7    TR8/TR8R");
            stream.WriteLine(";");
            // An Nx1DemoSetting gets eight PA pins with a Connect:Sink attribute and Initial:High.
            // Every other type gets PA.0–PA.3 plus PB.0–PB.3 with Initial:Low, matching the pin
            // table written just above.
            if (demoSetting is Nx1DemoSetting)
            {
                stream.WriteLine("PA.0 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.1 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.2 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.3 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.4 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.5 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.6 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.7 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
            }
            else
            {
                stream.WriteLine("PA.0 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
                stream.WriteLine("PA.1 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
                stream.WriteLine("PA.2 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
                stream.WriteLine("PA.3 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
                stream.WriteLine("PB.0 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
                stream.WriteLine("PB.1 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
                stream.WriteLine("PB.2 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
                stream.WriteLine("PB.3 = [Direction:Input, InputType:Pull-High, Trigger:Low, Current:Normal, Initial:Low, Busy:Low]");
            }

            stream.WriteLine();
            stream.WriteLine("[Input State]");
            // Input0 lists the eight trigger keys; TR8 and TR8R share the eighth pin.
            stream.WriteLine("Input0: TR1    TR2    TR3    TR4    TR5    TR6    TR7    TR8/TR8R");

            stream.WriteLine();
            stream.WriteLine("[Path]");
            // PowerOn sets the two-byte index to the first song and loads the maximum from the
            // Song_Cnt symbols. It then enables Input0 and sets the starting volume.
            stream.WriteLine("PowerOn:");
            stream.WriteLine("    IndexL = 0, IndexH = 0,");
            stream.WriteLine("    MaxL = Song_CntL, MaxH = Song_CntH,");
            // initialVolume defaults to "6" and is replaced by the Volume of whichever Ny type is
            // current, so only an Nx1DemoSetting uses the default.
            string initialVolume = "6";
            if (project.DemoSettings.Current is Ny5PlusDemoSetting)
            {
                var ny5DemoSetting = project.DemoSettings.Current as Ny5PlusDemoSetting;
                initialVolume = ny5DemoSetting.Volume.ToString();
            }
            else if (project.DemoSettings.Current is Ny6DemoSetting)
            {
                var ny6DemoSetting = project.DemoSettings.Current as Ny6DemoSetting;
                initialVolume = ny6DemoSetting.Volume.ToString();
            }
            else if (project.DemoSettings.Current is Ny7aDemoSetting)
            {
                var ny7aDemoSetting = project.DemoSettings.Current as Ny7aDemoSetting;
                initialVolume = ny7aDemoSetting.Volume.ToString();
            }
            else if (project.DemoSettings.Current is Ny7bcDemoSetting)
            {
                var ny7bcDemoSetting = project.DemoSettings.Current as Ny7bcDemoSetting;
                initialVolume = ny7bcDemoSetting.Volume.ToString();
            }
            // Ny5Plus leaves NoiseFilter_ON out of the power-on line; every other type includes
            // it.
            if (project.DemoSettings.Current is Ny5PlusDemoSetting)
            {
                stream.WriteLine("    Input0, Vol = " + initialVolume);
            }
            else
            {
                stream.WriteLine("    Input0, NoiseFilter_ON, Vol = " + initialVolume);
            }
            stream.WriteLine();
            stream.WriteLine("PA0_Stop:Stop");
            stream.WriteLine();
            // hasDynamic records whether the setting type has a DynamicAllocation flag, which the
            // four Ny types do, and isDynamic holds that flag. The nested casts stop at the first
            // match. For an Nx1DemoSetting, hasDynamic becomes false and Check_Play gets no
            // DynamicOn/DynamicOff prefix.
            bool hasDynamic = true;
            bool isDynamic = true;
            var ny5Setting = project.DemoSettings.Current as Ny5PlusDemoSetting;
            if (ny5Setting != null)
            {
                isDynamic = ny5Setting.DynamicAllocation;
            }
            else
            {
                var ny6Setting = project.DemoSettings.Current as Ny6DemoSetting;
                if (ny6Setting != null)
                {
                    isDynamic = ny6Setting.DynamicAllocation;
                }
                else
                {
                    var ny7aSetting = project.DemoSettings.Current as Ny7aDemoSetting;
                    if (ny7aSetting != null)
                    {
                        isDynamic = ny7aSetting.DynamicAllocation;
                    }
                    else
                    {
                        var ny7bcSetting = project.DemoSettings.Current as Ny7bcDemoSetting;
                        if (ny7bcSetting != null)
                        {
                            isDynamic = ny7bcSetting.DynamicAllocation;
                        }
                        else
                        {
                            hasDynamic = false;
                        }
                    }
                }
            }
            if (hasDynamic)
            {
                if (isDynamic)
                    stream.WriteLine("Check_Play:DynamicOn, PlayM(IndexH:IndexL), Stop");
                else
                    stream.WriteLine("Check_Play:DynamicOff, PlayM(IndexH:IndexL), Stop");
            }
            else
            {
                stream.WriteLine("Check_Play:PlayM(IndexH:IndexL), Stop");
            }
            stream.WriteLine();
            stream.WriteLine(";Play Now");
            // TR1 branches on whether a melody is playing: in that case it goes to PA0_Stop,
            // otherwise to Check_Play, which plays the song at IndexH:IndexL.
            stream.WriteLine("TR1:Melody?PA0_Stop, Check_Play");
            stream.WriteLine();
            stream.WriteLine(";Forward Play");
            // TR2 decrements the low byte, and when that byte wraps to Max8 it decrements the high
            // byte too. If the high byte has also wrapped, meaning the index was 0, both bytes are
            // reloaded from Pre_Song_Cnt, which is why that symbol is the count minus one. With 5
            // songs, index 0 becomes 0xFFFF and is then reset to 0x0004.
            stream.WriteLine("TR2:");
            stream.WriteLine("    IndexL--, IndexL = Max8?{ IndexH-- },");
            stream.WriteLine("    IndexL != Max8?Check_Play,");
            stream.WriteLine("    IndexH = Max8?{ IndexL = Pre_Song_CntL, IndexH = Pre_Song_CntH },");
            stream.WriteLine("    Check_Play");
            stream.WriteLine();
            stream.WriteLine(";Backward Play");
            // TR3 increments the low byte, carrying into the high byte when the low byte returns
            // to 0. It plays if either byte still differs from Song_Cnt and wraps to 0 only when
            // both match. With 5 songs, index 4 becomes 5 and is reset to 0.
            stream.WriteLine("TR3:");
            stream.WriteLine("    IndexL++, IndexL = 0?{ IndexH++ },");
            stream.WriteLine("    IndexL != Song_CntL?Check_Play, IndexH != Song_CntH?Check_Play,");
            stream.WriteLine("    IndexL = 0, IndexH = 0,");
            stream.WriteLine("    Check_Play");
            stream.WriteLine();
            stream.WriteLine(";Pause / Resume");
            stream.WriteLine("TR4:Melody?{PauseM}:{ResumeM}");
            stream.WriteLine();
            stream.WriteLine(";Stop");
            stream.WriteLine("TR5:Stop");
            stream.WriteLine();
            stream.WriteLine(";Volume +1");
            stream.WriteLine("TR6:Vol++");
            stream.WriteLine();
            stream.WriteLine(";Volume -1");
            stream.WriteLine("TR7:Vol--");
            stream.WriteLine();
            stream.WriteLine(";Tempo Increasing");
            // TR8 starts the Tempo_Inc routine only while a melody plays. TR8R stops that
            // background routine and resets the tempo.
            stream.WriteLine("TR8:Melody?Tempo_inc");
            stream.WriteLine();
            stream.WriteLine(";Tempo Reset");
            stream.WriteLine("TR8R:StopBG1, TempoRst");
            stream.WriteLine();
            stream.WriteLine("[Background1]");
            // Tempo_Inc reads the current tempo once and picks a loop: below 80 it adds 5 every
            // 0.1 s, otherwise every 0.3 s. Each loop then calls only itself, so the speed chosen
            // at entry does not change until TR8R stops it.
            stream.WriteLine("Tempo_Inc:ReadTempo(TempoCur), TempoCur<80?Tempo_Inc_Fast, Tempo_Inc_Slow");
            stream.WriteLine("Tempo_Inc_Fast:Tempo+5, Delay(0.1s), Tempo_Inc_Fast");
            stream.WriteLine("Tempo_Inc_Slow:Tempo+5, Delay(0.3s), Tempo_Inc_Slow");

            stream.WriteLine();
            // Closing the writer flushes the buffered text and releases the file handle.
            stream.Close();
        }

        /// <summary>
        /// Converts a push-pull gain index to a percentage: 0 gives 50, 1 gives 66, 2 gives 83, and
        /// 3 or any other value, including a negative or fractional one, gives 100.
        /// </summary>
        private static double PushPullIndexToPercentage(double index)
        {
            double percentage = 100;
            //Output Volume Lv0:50%    Lv1:66%    Lv2:83%    Lv3:100%             
            if (index == 0)
                percentage = 50;//Lv0
            else if (index == 1)
                percentage = 66;//Lv1
            else if (index == 2)
                percentage = 83;//Lv2
            return percentage;
        }

        /// <summary>
        /// Converts an SpiAccessMode to its option text. Dual and Quad get suffixed names, and
        /// Single or any unlisted value gives "Single". It is called only when the tool version is
        /// 7.2 or later.
        /// </summary>
        private static string GetSpiAccessModeString(SpiAccessMode mode)
        {
            string modeString = string.Empty;
            switch (mode)
            {
                case SpiAccessMode.Dual:
                    modeString = "Dual_112";
                    break;
                case SpiAccessMode.Quad:
                    modeString = "Quad_144";
                    break;
                case SpiAccessMode.Single:
                    modeString = "Single";
                    break;
                default:
                    modeString = "Single";
                    break;
            }
            return modeString;
        }

        /// <summary>
        /// Nxes the1 DEMO set file.
        /// </summary>
        /// <param name="qcFile">The qc file.</param>
        /// <param name="qmdFile">The qmd file.</param>
        /// <param name="qmidiProject">The qmidi project.</param>
        /// <param name="spiProject">The spi project.</param>
        public static void GenerateNx1DemoQcFile(string qcFile, string qmdFile, QMidiProject qmidiProject, string spiProject)
        {
            // The tool info is fetched before the type check. It decides the SPI option name and
            // value below, and when it is null the older name and the plain enum value are kept.
            var nxToolInfo = ToolInfoManager.GetInfo(ToolId.Quaneno);
            // Any current setting other than an Nx1DemoSetting makes the method do nothing, so no
            // file is created. qmidiProject itself must not be null.
            if (qmidiProject.DemoSettings.Current is Nx1DemoSetting)
            {
                Nx1DemoSetting nx1DemoSetting = qmidiProject.DemoSettings.Current as Nx1DemoSetting;
                // Same create-or-truncate behaviour and UTF-8 byte-order mark as
                // GenerateDemoQcFile.
                StreamWriter stream = new StreamWriter(
                new FileStream(qcFile, FileMode.Create), Encoding.UTF8);

                stream.WriteLine(";===================================================");
                stream.WriteLine(";NX1 Q-MIDI Demo Code");
                stream.WriteLine(";---------------------------------------------------");
                // channelTexts drives every pin-dependent part of the output: the header, the I/O
                // table, the pin definitions, Input0 and whether the tempo keys exist. Two bodies
                // move the list to start at PA.1 and end at PA.12, and Nx1IcBody.NX11FS21A has
                // only seven pins.
                List<string> channelTexts = new List<string>()
                {
                    "PA.0", "PA.1", "PA.2", "PA.3", "PA.4", "PA.5", "PA.6", "PA.7"
                };
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS22B
                    || nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    channelTexts = new List<string>()
                    {
                        "PA.1", "PA.2", "PA.3", "PA.4", "PA.5", "PA.6", "PA.7", "PA.12"
                    };
                }
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS21A)
                {
                    channelTexts = new List<string>()
                    {
                        "PA.2", "PA.3", "PA.12", "PA.13", "PA.14", "PD.0", "PD.1"
                    };
                }
                // channelContents always holds eight labels, but the loop runs over channelTexts.
                // With the seven-pin body the tempo label is not printed, in step with the tempo
                // paths that are skipped below when fewer than eight pins exist.
                List<string> channelContents = new List<string>()
                {
                    "Play Now", "Play Previous", "Play Next", "Pause / Resume",
                    "Stop Play", "Volume + 1", "Volume - 1", "Tempo Increasing / Tempo Reset"
                };
                for (int i = 0; i < channelTexts.Count; i++)
                {
                    stream.WriteLine(";" + channelTexts[i].ToString() +
                       ":" + channelContents[i]);
                }
                stream.WriteLine(";");
                stream.WriteLine(";X0:MIDI Index");
                stream.WriteLine(";MIDI_Count:Total MIDI Count");
                stream.WriteLine(";===================================================");

                // WinNyIDE Usage:
                stream.WriteLine("[Option]");
                // The five listed bodies map to their own names. NX1OTP and any other body keep
                // the initial value.
                string icBody = "NX12P64A";
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX13FM54A)
                {
                    icBody = "NX13FM54A";
                }
                else if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX13FS51A)
                {
                    icBody = "NX13FS51A";
                }
                else if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS21A)
                {
                    icBody = "NX11FS21A";
                }
                else if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS22B)
                {
                    icBody = "NX11FS22B";
                }
                else if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    icBody = "NX11FS23A";
                }
                stream.WriteLine("ICBody = " + icBody);
                stream.WriteLine("Client = Quaneno");
                stream.WriteLine("Voltage = 4.5V");
                // playgain defaults to "12" and changes only for push-pull output, where the
                // zero-based gain index becomes a one-based level; index 11 gives "12". Later it
                // is used in the echoed options and in PowerOn.
                string playgain = "12";
                if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.DAC)
                    stream.WriteLine("Voice Output = DAC");
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PushPull)
                {
                    stream.WriteLine("Voice Output = Push-Pull");
                    playgain = (nx1DemoSetting.PushPullGain + 1).ToString();//index0~23 => Lv1~Lv24
                }
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PWM)
                {
                    stream.WriteLine("Voice Output = PWM");
                    stream.WriteLine("PWM Current = " + nx1DemoSetting.PwmCurrent.ToString());
                    // For PWM output, the speaker impedance line is written on every body except
                    // NX1OTP. Any impedance other than 16 or 4 ohm is written as 8.
                    if (nx1DemoSetting.Nx1IcBody != Nx1IcBody.NX1OTP)
                    {
                        int speakerValue = 8;
                        if (nx1DemoSetting.SpeakerImpedance == SpeakerImpedance.Ohm_16)
                            speakerValue = 16;
                        else if (nx1DemoSetting.SpeakerImpedance == SpeakerImpedance.Ohm_4)
                            speakerValue = 4;
                        stream.WriteLine("Speaker = " + speakerValue.ToString() + "ohm");
                    }
                }
                else
                    stream.WriteLine("Voice Output = Push-Pull");

                // The cast truncates to whole megahertz, so 24000000 gives "24MHz". The same text
                // is reused in the echoed option block.
                string highClockDisplayFreq = ((int)(nx1DemoSetting.HighClockFrequency / 1000000)).ToString() + "MHz";
                stream.WriteLine("High_Clock_Frequency = " + highClockDisplayFreq);
                // Only NX1OTP also gets the two clock-source lines.
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX1OTP)
                {
                    stream.WriteLine("High_Clock_Source = I_HRC");
                    stream.WriteLine("Low_Clock_Source = I_LRC");
                }
                if (nx1DemoSetting.DataStorage == DataStorage.SpiFlash)
                {
                    // This option line appears only for SPI flash storage, and its name and value
                    // depend on the tool version. Below 6.9, or with no tool info, it uses
                    // "SPI_Data_Access_Mode" with the enum name. From 6.9 it uses the SPI0 name,
                    // and from 7.2 it also uses GetSpiAccessModeString. For example, version 7.0
                    // writes the SPI0 name followed by the plain enum name.
                    string spi0AccessPropertyName = "SPI_Data_Access_Mode";
                    string spi0DefaultPropertyValue = nx1DemoSetting.SpiAccessMode.ToString();

                    if (nxToolInfo != null)
                    {
                        double musVersion = Convert.ToDouble(nxToolInfo.Version.MainVersion);

                        if (musVersion >= 6.9)
                            spi0AccessPropertyName = "SPI0_Data_Access_Mode";
                        if (musVersion >= 7.2)
                            spi0DefaultPropertyValue = GetSpiAccessModeString(nx1DemoSetting.SpiAccessMode);
                    }
                    stream.WriteLine(spi0AccessPropertyName + " = " + spi0DefaultPropertyValue);
                }
                stream.WriteLine("Interpolation = " + nx1DemoSetting.Interpolation.ToString());

                // The LVR line is written only for NX1OTP. isPower is set when the tool registered
                // as ToolId.Data5 is found with a version of 1.31 or lower.
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX1OTP)
                {
                    var data = ToolInfoManager.GetInfo(ToolId.Data5);
                    bool isPower = false;
                    if (data != null && Convert.ToDouble(data.Version.MainVersion) <= 1.31)
                    {
                        isPower = true;
                    }

                    //LVR預設值
                    string lvr = "3.0";
                    // With isPower set, a 24 MHz clock gives 2.7 V, 16 or 12 MHz gives 2.2 V, and
                    // any other clock keeps 3.0 V. Otherwise NX1OTP starts from 2.8 V, and 24, 16
                    // and 12 MHz give 2.4, 2.0 and 1.8 V. For example, isPower false at 16 MHz
                    // writes "LVR = 2.0V".
                    if (isPower)
                    {
                        if (nx1DemoSetting.HighClockFrequency == Nx1DemoSetting.HighClock24MHz)
                            lvr = "2.7";
                        else if (
                            nx1DemoSetting.HighClockFrequency == Nx1DemoSetting.HighClock16MHz ||
                            nx1DemoSetting.HighClockFrequency == Nx1DemoSetting.HighClock12MHz)
                            lvr = "2.2";
                    }
                    else
                    {
                        if (nx1DemoSetting.Nx1IcBody != Nx1IcBody.NX1OTP)
                        {
                            lvr = "1.8";
                        }
                        else
                        {
                            lvr = "2.8";
                            if (nx1DemoSetting.HighClockFrequency == Nx1DemoSetting.HighClock24MHz)
                                lvr = "2.4";
                            else if (nx1DemoSetting.HighClockFrequency == Nx1DemoSetting.HighClock16MHz)
                                lvr = "2.0";
                            else if (nx1DemoSetting.HighClockFrequency == Nx1DemoSetting.HighClock12MHz)
                                lvr = "1.8";
                        }
                    }
                    string lvrValue = "LVR = " + lvr + "V";
                    stream.WriteLine(lvrValue);
                }
                // Every body except NX1OTP gets a reset-pin line; the LVR_When_Halt line that
                // follows is written for all bodies.
                if (nx1DemoSetting.Nx1IcBody != Nx1IcBody.NX1OTP)
                {
                    stream.WriteLine("Reset_Pin = PA.8");
                }
                stream.WriteLine("LVR_When_Halt = Enable");

                stream.WriteLine();

                // The default is SPI storage: a [Memory] section naming the SPI project file. Only
                // EmbeddedFlash switches to [Melody Database] with the melody file, so any other
                // DataStorage value is handled like SPI here. In both cases only the file name is
                // written.
                string melodyDbName = "[Memory]";
                string melodySetFileName = "SPI0_File = " + Path.GetFileName(spiProject);
                if (nx1DemoSetting.DataStorage == DataStorage.EmbeddedFlash)
                {
                    melodyDbName = "[Melody Database]";
                    melodySetFileName = Path.GetFileName(qmdFile);
                }

                stream.WriteLine(melodyDbName);
                stream.WriteLine(melodySetFileName);
                stream.WriteLine(";<< Option --------------------------------------->>");
                stream.WriteLine(";High Clock Frequency = " + highClockDisplayFreq);
                // In this echo block, PWM always includes the speaker line, while [Option] omits
                // it for NX1OTP. Any mode other than DAC or PWM is echoed as push-pull together
                // with playgain, which stays "12" unless the mode really is push-pull.
                if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.DAC)
                    stream.WriteLine(";Voice Output = DAC");
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PWM)
                {
                    stream.WriteLine(";Voice Output = PWM");
                    stream.WriteLine(";PWM Current = " + nx1DemoSetting.PwmCurrent.ToString());
                    int speakerValue = 8;
                    if (nx1DemoSetting.SpeakerImpedance == SpeakerImpedance.Ohm_16) speakerValue = 16;
                    else if (nx1DemoSetting.SpeakerImpedance == SpeakerImpedance.Ohm_4) speakerValue = 4;
                    stream.WriteLine(";Speaker = " + speakerValue.ToString() + "Ω");
                }
                else
                {
                    stream.WriteLine(";Voice Output = Push-Pull");
                    stream.WriteLine(";Push-Pull Gain = " + playgain);
                }
                stream.WriteLine(";Initial Volume = " + nx1DemoSetting.Volume.ToString());
                stream.WriteLine(";MIDI Channel = " + nx1DemoSetting.ChannelCount.ToString());
                // SampleRate is divided by 1000.0 as a floating-point value, so 16000 prints
                // "16KHz" and 22050 prints "22.05KHz". The decimal separator follows the current
                // culture.
                string sampleRate = (nx1DemoSetting.SampleRate / 1000.0).ToString() + "KHz";
                stream.WriteLine(";Output Sample Rate = " + sampleRate);
                if (nx1DemoSetting.EnableShiftPitch)
                {
                    stream.WriteLine(";MIDI Pitch Shift Range = ±" + nx1DemoSetting.ShiftSemitone + " semitones");
                }

                // Data storage is echoed with the text from EnumUtility.GetDescription rather than
                // the enum name. The SPI access mode is echoed by enum name whatever the tool
                // version.
                string detailDataStorage = EnumUtility.GetDescription(nx1DemoSetting.DataStorage);
                stream.WriteLine(";Data Storage = " + detailDataStorage);
                if (nx1DemoSetting.DataStorage == DataStorage.SpiFlash)
                {
                    stream.WriteLine(";SPI Data Access Mode = " + nx1DemoSetting.SpiAccessMode.ToString());
                }

                stream.WriteLine(";Interpolation = " + nx1DemoSetting.Interpolation.ToString());

                stream.WriteLine(";<< MIDI ----------------------------------------->>");
                // Same numbering rule as GenerateDemoQcFile: loose files first, then pack
                // contents, counting only selected files. fileIndex ends as the number of selected
                // files and is reused as MIDI_Count in PowerOn.
                int fileIndex = 0;
                foreach (var midFile in qmidiProject.MidFiles)
                {
                    if (midFile.IsSelected)
                    {
                        stream.WriteLine(";" + '\x4D' + fileIndex.ToString() + " = " + midFile.FileName);
                        fileIndex++;
                    }
                }
                foreach (var midPackFile in qmidiProject.MidPackFiles)
                {
                    foreach (var midFile in midPackFile.MidFiles)
                    {
                        if (midFile.IsSelected)
                        {
                            stream.WriteLine(";" + '\x4D' + fileIndex.ToString() + " = " + midFile.FileName);
                            fileIndex++;
                        }
                    }
                }
                stream.WriteLine(";<<----------------------------------------------->>");

                stream.WriteLine();
                stream.WriteLine("[I/O]");
                stream.WriteLine(";Input Pin");
                // The three table rows are padded so their columns line up: each entry except the
                // last is padded to its pin name's length plus three. For example, "PA.0" (4
                // characters) pads "1" to 7 characters, and "PA.12" pads its number to 8.
                string msg = ";No.   ";
                for (int i = 0; i < channelTexts.Count; i++)
                {
                    string no = (i + 1).ToString();
                    if (i < channelTexts.Count - 1)
                        no = no.PadRight(channelTexts[i].Length + 3);
                    msg = msg + no;

                }
                stream.WriteLine(msg);
                string msg1 = string.Empty;
                for (int i = 0; i < channelTexts.Count; i++)
                {
                    string pin = channelTexts[i];
                    if (i < channelTexts.Count - 1)
                        pin = pin.PadRight(pin.Length + 3);
                    msg1 = msg1 + pin;
                }
                stream.WriteLine(";Name  " + msg1);
                string msg2 = string.Empty;
                // Keys run TR1 to TRn, and the eighth (i == 7) becomes "TR8/TR8R". With at most
                // eight pins that entry is always last and gets no padding. Other keys are padded
                // to their pin name's length plus three so they line up under the names.
                for (int i = 0; i < channelTexts.Count; i++)
                {
                    string name = channelTexts[i];
                    string key = "TR" + (i + 1).ToString();
                    if (i == 7)
                    {
                        key = key + "/" + key + "R";
                        if (i < channelTexts.Count - 1)
                            key = key.PadRight(key.Length + 3);
                        msg2 = msg2 + key;
                    }
                    else
                    {
                        if (i < channelTexts.Count - 1)
                            key = key.PadRight(name.Length + 3);
                        msg2 = msg2 + key;
                    }
                }
                stream.WriteLine(";Key   " + msg2);



                stream.WriteLine(";");
                // Every pin in channelTexts gets the same input definition, so the pin count
                // follows the body.
                for (int i = 0; i < channelTexts.Count; i++)
                {
                    stream.WriteLine(channelTexts[i].ToString() +
                        " = [Direction:Input, InputType:Pull-High, Trigger:Low, " +
                        "Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                }
                // The NX11FS21A pin list includes PD.0 and PD.1, and this extra line is written
                // only for that body.
                if (nx1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS21A)
                    stream.WriteLine("Release_PD0_PD1 = Enable");
                stream.WriteLine();
                stream.WriteLine("[Input State]");
                // Input0 reuses the padded key row, so the trigger names and their order follow
                // channelTexts.
                stream.WriteLine("Input0:\t" + msg2);

                stream.WriteLine();
                // X0 and MIDI_Count are declared 16-bit, and TR2 depends on that: decrementing X0
                // from 0 is expected to give 65535.
                stream.WriteLine("[Variable]");
                stream.WriteLine("var16:X0");
                stream.WriteLine("var16:MIDI_Count");
                stream.WriteLine("var8:TempoCur");
                stream.WriteLine();
                stream.WriteLine("[Path]");
                // Embedded flash plays with PlayM; every other storage plays with SPIPlay. Both
                // play on channel 0 at index X0.
                string defaultPlay = "SPIPlay";
                if (nx1DemoSetting.DataStorage == DataStorage.EmbeddedFlash)
                {
                    defaultPlay = "PlayM";
                }
                stream.WriteLine("Check_Play:Stop, " + defaultPlay + "(ch0, X0), Stop");
                stream.WriteLine();
                stream.WriteLine(";Power On");
                // For embedded flash, MIDI_Count is the literal number of selected files;
                // otherwise it is read at power-on with SPIReadIndex. PP_Gain is appended only for
                // push-pull. For example, 3 selected files, embedded flash, volume 10 and DAC give
                // "PowerOn:Input0, Vol=10, X0=0, MIDI_Count=3".
                string poweron = "PowerOn:Input0, Vol=" + nx1DemoSetting.Volume.ToString() + ", X0=0, ";
                if (nx1DemoSetting.DataStorage == DataStorage.EmbeddedFlash)
                {
                    poweron = poweron + "MIDI_Count=" + fileIndex.ToString();
                }
                else
                {
                    poweron = poweron + "SPIReadIndex(MIDI_Count)";
                }
                if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PushPull)
                {
                    poweron = poweron + ", PP_Gain=" + playgain;
                }
                stream.WriteLine(poweron);
                stream.WriteLine();
                stream.WriteLine(";Play Now");
                stream.WriteLine("TR1:Melody?{Stop}:{Check_Play}");
                stream.WriteLine();
                stream.WriteLine(";Play Previous");
                // TR2 decrements X0 and plays if it did not wrap. On a wrap it loads MIDI_Count
                // and decrements once more to reach the last song. With 3 songs, 0 becomes 65535,
                // then 3, then 2.
                stream.WriteLine("TR2:X0--, X0!=65535?Check_Play, X0=MIDI_Count, X0--, Check_Play");
                stream.WriteLine();
                stream.WriteLine(";Play Next");
                // TR3 increments X0 and wraps to 0 when it reaches MIDI_Count; with 3 songs, 2
                // becomes 3 and then 0.
                stream.WriteLine("TR3:X0++, X0!=MIDI_Count?Check_Play, X0=0, Check_Play");
                stream.WriteLine();
                stream.WriteLine(";Pause / Resume");
                stream.WriteLine("TR4:Melody?{PauseM}:{ResumeM}");
                stream.WriteLine();
                stream.WriteLine(";Stop Play");
                stream.WriteLine("TR5:Stop");
                stream.WriteLine();
                stream.WriteLine(";Volume + 1");
                stream.WriteLine("TR6:Vol++");
                stream.WriteLine();
                stream.WriteLine(";Volume - 1");
                stream.WriteLine("TR7:Vol--");
                stream.WriteLine();
                // The tempo keys and the Background1 routines are written only when eight pins
                // exist, so the seven-pin NX11FS21A body has neither.
                if (channelTexts.Count >= 8)
                {
                    stream.WriteLine(";Tempo Increasing");
                    stream.WriteLine("TR8:Melody?{Tempo_Inc}");
                    stream.WriteLine();
                    stream.WriteLine(";Tempo Reset");
                    stream.WriteLine("TR8R:StopBG1, TempoRst");
                    stream.WriteLine();
                    stream.WriteLine("[Background1]");
                    stream.WriteLine("Tempo_Inc:ReadTempo(TempoCur), TempoCur<80?Tempo_Inc_Fast, Tempo_Inc_Slow");
                    stream.WriteLine("Tempo_Inc_Fast:Tempo+5, Delay(0.1s), Tempo_Inc_Fast");
                    stream.WriteLine("Tempo_Inc_Slow:Tempo+5, Delay(0.3s), Tempo_Inc_Slow");
                    stream.WriteLine();
                }

                // Closing flushes the buffered text; when the type check above fails, no writer
                // exists and nothing is closed.
                stream.Close();
            }
        }


        /// <summary>
        /// Writes a fixed-layout Nx1 demo file that always plays from SPI flash. The IC body, pins
        /// PA.0–PA.7, an 8-bit index and push-pull gain keys are hard-coded, and only loose
        /// MidFiles are listed, not pack contents. It does nothing unless the current setting is an
        /// Nx1DemoSetting, and it never consults tool versions or the DataStorage choice.
        /// </summary>
        public static void GenerateMyNx1DemoQc(string qcFile, string qmdFile, QMidiProject qmidiProject, string spiProject)
        {
            if (qmidiProject.DemoSettings.Current is Nx1DemoSetting)
            {
                Nx1DemoSetting nx1DemoSetting = qmidiProject.DemoSettings.Current as Nx1DemoSetting;
                StreamWriter stream = new StreamWriter(
                    new FileStream(qcFile, FileMode.Create), Encoding.UTF8);

                stream.WriteLine(";===================================================");
                stream.WriteLine(";NX1 Q-MIDI Demo Code");
                stream.WriteLine(";---------------------------------------------------");
                // This header maps the keys differently from the other generator: TR4 stops
                // playback and TR7/TR8 change push-pull gain. There are no pause or tempo keys.
                stream.WriteLine(";PA0:Play Now");
                stream.WriteLine(";PA1:Play Previous");
                stream.WriteLine(";PA2:Play Next");
                stream.WriteLine(";PA3:Stop Play");
                stream.WriteLine(";PA4:Initial Volume +");
                stream.WriteLine(";PA5:Initial Volume -");
                stream.WriteLine(";PA6:Push-Pull Gain +");
                stream.WriteLine(";PA7:Push-Pull Gain -");
                stream.WriteLine(";");
                stream.WriteLine(";X0:MIDI Index");
                stream.WriteLine(";X1:Total MIDI Count");
                stream.WriteLine(";===================================================");

                // WinNyIDE Usage:
                stream.WriteLine("[Option]");
                stream.WriteLine("ICBody = NX12P64A");
                stream.WriteLine("Client = Quaneno");
                stream.WriteLine("Voltage = 4.5V");
                // playgain defaults to "14". For push-pull output it becomes the zero-based gain
                // index plus one. It is written in both the echo block and PowerOn for every
                // output mode.
                string playgain = "14";
                if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.DAC)
                    stream.WriteLine("Voice Output = DAC");
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PushPull)
                {
                    stream.WriteLine("Voice Output = Push-Pull");
                    playgain = (nx1DemoSetting.PushPullGain + 1).ToString();//index0~23 => Lv1~Lv24
                }
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PWM)
                    stream.WriteLine("Voice Output = PWM");
                else
                    stream.WriteLine("Voice Output = Push-Pull");
                // The cast truncates to whole megahertz, for example 12000000 gives "12MHz"; the
                // clock-source lines after it are written for every body.
                string frequency = ((int)(nx1DemoSetting.HighClockFrequency / 1000000)).ToString() + "MHz";
                stream.WriteLine("High_Clock_Frequency = " + frequency);
                stream.WriteLine("High_Clock_Source = I_HRC");
                stream.WriteLine("Low_Clock_Source = I_LRC");

                stream.WriteLine();
                // The data section is always [SPI Flash] with the file name of spiProject,
                // whatever the storage setting.
                stream.WriteLine("[SPI Flash]");
                stream.WriteLine(Path.GetFileName(spiProject));
                stream.WriteLine(";<< Option --------------------------------------->>");
                if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.DAC)
                    stream.WriteLine(";Voice Output = DAC");
                else if (nx1DemoSetting.VoiceOutput == VoiceOutputModeEnum.PWM)
                    stream.WriteLine(";Voice Output = PWM");
                else
                    stream.WriteLine(";Voice Output = Push-Pull");
                // The push-pull gain echo is written for every output mode, using the default when
                // the output is not push-pull.
                stream.WriteLine(";Push-Pull Gain = " + playgain);
                stream.WriteLine(";Initial Volume = " + nx1DemoSetting.Volume.ToString());
                string highFreq = (nx1DemoSetting.HighClockFrequency / 1000000).ToString() + "MHz";
                stream.WriteLine(";High Clock Frequency = " + highFreq);
                stream.WriteLine(";MIDI Channel = " + nx1DemoSetting.ChannelCount.ToString());
                string sampleRate = (nx1DemoSetting.SampleRate / 1000.0).ToString() + "KHz";
                stream.WriteLine(";Output Sample Rate = " + sampleRate);
                // The "// 0 = Disable" note is part of the written line, so it ends up in the
                // output file.
                stream.WriteLine(";CPU Loading Channel Count = " +
                    nx1DemoSetting.CpuLoadingChannelCount.ToString() + "   // 0 = Disable");

                stream.WriteLine(";<< MIDI ----------------------------------------->>");
                // Only loose MidFiles are listed, each as "Index n" in selection order; files
                // inside MidPackFiles are not included.
                int fileIndex = 0;
                foreach (var midFile in qmidiProject.MidFiles)
                {
                    if (midFile.IsSelected)
                    {
                        stream.WriteLine(";Index " + fileIndex.ToString() + " = " + midFile.FileName);
                        fileIndex++;
                    }
                }

                stream.WriteLine(";<<----------------------------------------------->>");

                stream.WriteLine();
                stream.WriteLine("[I/O]");
                stream.WriteLine(";Input Pin");
                stream.WriteLine(";No.   1      2      3      4      5      6      7      8");
                stream.WriteLine(";Name  PA.0   PA.1   PA.2   PA.3   PA.4   PA.5   PA.6   PA.7");
                stream.WriteLine(";Key   TR1    TR2    TR3    TR4    TR5    TR6    TR7    TR8");
                stream.WriteLine(";");
                stream.WriteLine("PA.0 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.1 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.2 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.3 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.4 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.5 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.6 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine("PA.7 = [Direction:Input, InputType:Pull-High, Trigger:Low, Connect:Sink, Current:Normal, Initial:High, Busy:Low]");
                stream.WriteLine();
                stream.WriteLine("[Input State]");
                stream.WriteLine("Input0:\tTR1    TR2    TR3    TR4    TR5    TR6    TR7    TR8");

                stream.WriteLine();
                stream.WriteLine("[Variable]");
                // X0 is 8-bit here, so the wrap check in TR2 compares against 255, and an index
                // above 255 cannot be reached. SPI_Flash_Count is 16-bit and is filled at
                // power-on.
                stream.WriteLine("var8:X0");
                stream.WriteLine("var16:SPI_Flash_Count");
                stream.WriteLine();
                stream.WriteLine("[Path]");
                stream.WriteLine("Check_Play:Stop, SPIPlay(ch0, X0), Stop");
                stream.WriteLine();
                stream.WriteLine(";Power On");
                // Power-on order: reset the index, read the count from SPI flash, enable Input0
                // with the noise filter, then set the volume and push-pull gain.
                stream.WriteLine("PowerOn:X0=0, SPIReadIndex(SPI_Flash_Count), Input0, NoiseFilter_ON, Vol=" +
                    nx1DemoSetting.Volume.ToString() + ", PP_Gain=" + playgain);
                stream.WriteLine();
                stream.WriteLine(";Play Now");
                stream.WriteLine("TR1:Melody?{Stop}:{Check_Play}");
                stream.WriteLine();
                stream.WriteLine(";Play Previous");
                // Same wrap logic as the 16-bit version, with 255 as the underflow value. With 4
                // songs, X0 0 becomes 255, then 4, then 3.
                stream.WriteLine("TR2:X0--, X0!=255?Check_Play, X0=SPI_Flash_Count, X0--, Check_Play");
                stream.WriteLine();
                stream.WriteLine(";Play Next");
                // With 4 songs, X0 3 becomes 4 and wraps to 0.
                stream.WriteLine("TR3:X0++, X0!=SPI_Flash_Count?Check_Play, X0=0, Check_Play");
                stream.WriteLine();
                stream.WriteLine(";Stop Play");
                stream.WriteLine("TR4:Stop");
                stream.WriteLine();
                stream.WriteLine(";Volume +");
                stream.WriteLine("TR5:Vol++");
                stream.WriteLine();
                stream.WriteLine(";Volume -");
                stream.WriteLine("TR6:Vol--");
                stream.WriteLine();
                stream.WriteLine(";Push-Pull Gain +");
                // These two keys change PP_Gain at runtime, starting from the playgain value set
                // at power-on.
                stream.WriteLine("TR7:PP_Gain++");
                stream.WriteLine();
                stream.WriteLine(";Push-Pull Gain -");
                stream.WriteLine("TR8:PP_Gain--");
                // Unlike the other generators, no blank line or Background section follows the
                // last key path before closing.
                stream.Close();
            }
        }
    }
}
