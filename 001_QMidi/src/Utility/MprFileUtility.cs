/*
 * Loads and saves project files in two ways. OpenNewMprFile and SaveNewMprFileAs pass the whole
 * job to MprFileReader and MprFileWriter, while OpenMprFile reads an XML document by hand into a
 * ProjectData and its ConvertDataSetting. The three methods share no state and can be called in
 * any order. Failures are handled differently in each: OpenNewMprFile swallows all of them and
 * returns null, SaveNewMprFileAs shows them in a message box, and OpenMprFile lets XML and value
 * parse errors reach its caller.
 */
using Nyquest.MIDIConverter;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml.Linq;

namespace Q_Midi.Utility
{
    public static class MprFileUtility
    {
        /// <summary>
        /// Returns null both when the path does not exist and when the reader throws for any
        /// reason, so a caller cannot tell a missing file from an unreadable one.
        /// </summary>
        public static MprFile OpenNewMprFile(string filePath)
        {
            MprFile mprFile = null;
            if (File.Exists(filePath))
            {
                try
                {
                    MprFileReader mprFileReader = new MprFileReader();
                    mprFile = mprFileReader.Read(filePath);

                }
                catch (Exception)
                {
                    mprFile = null;
                }



            }
            return mprFile;
        }

        /// <summary>
        /// Returns null when the file is missing or the root element is not named ProjectData.
        /// Every child element is optional, and a missing one leaves the ProjectData default in
        /// place. Malformed XML, an unknown enum name or non-numeric text throws out of this
        /// method, because nothing here catches.
        /// </summary>
        public static ProjectData OpenMprFile(string filePath)
        {
            ProjectData project = null;

            if (File.Exists(filePath))
            {
                // The true argument lets the reader pick the text encoding from a byte order mark
                // when the file has one.
                using (StreamReader reader = new StreamReader(filePath, true))
                {
                    XDocument XD = XDocument.Load(reader);

                    XElement projectData = XD.Element("ProjectData");

                    if (projectData == null)
                        return null;


                    project = new ProjectData();

                    XElement toolInfo = projectData.Element("ToolInfo");
                    if (toolInfo != null)
                    {
                        project.ToolInfo = toolInfo.Value;
                    }

                    XElement idbFile = projectData.Element("IdbFile");

                    if (idbFile != null)
                    {
                        project.IdbFile = idbFile.Value;

                    }

                    XElement idbFiles = projectData.Element("IdbFiles");

                    if (idbFiles != null)
                    {
                        // Only direct children named string are read, in document order; children
                        // with other names are skipped.
                        foreach (var item in idbFiles.Elements("string"))
                        {
                            project.IdbFiles.Add(item.Value);
                        }
                    }

                    XElement midiFile = projectData.Element("MidiFile");

                    if (midiFile != null)
                    {
                        foreach (var item in midiFile.Elements("string"))
                        {
                            project.MidiFile.Add(item.Value);
                        }
                    }

                    XElement dataSetting = projectData.Element("DataSetting");

                    if (dataSetting != null)
                    {
                        ConvertDataSetting c = new ConvertDataSetting();

                        XElement chipSeries = dataSetting.Element("ChipSeries");
                        if (chipSeries != null)
                        {
                            // Enum.Parse is case-sensitive here and throws on text that is not a
                            // member name of the enum.
                            c.ChipSeries = (ChipSeriesEnum)Enum.Parse(typeof(ChipSeriesEnum), chipSeries.Value);
                        }
                        XElement voiceOutputMode = dataSetting.Element("VoiceOutputMode");

                        if (voiceOutputMode != null)
                        {

                            // Both spellings map to the same PushPull member; any other text must
                            // match an enum name exactly.
                            if (voiceOutputMode.Value == "Push_Pull" || voiceOutputMode.Value == "PushPull")
                            {
                                c.VoiceOutputMode = VoiceOutputModeEnum.PushPull;
                            }
                            else
                            {
                                c.VoiceOutputMode = (VoiceOutputModeEnum)Enum.Parse(typeof(VoiceOutputModeEnum), voiceOutputMode.Value);
                            }
                        }

                        XElement sysClock = dataSetting.Element("SysClock");

                        if (sysClock != null)
                        {
                            c.SysClock = int.Parse(sysClock.Value);
                        }

                        XElement timeBase = dataSetting.Element("TimeBase");

                        if (timeBase != null)
                        {
                            double tb;
                            // Tries the culture-independent form first, so 1.5 reads the same on
                            // any machine. If that fails it falls back to the current culture,
                            // which on a machine using a comma separator accepts 1,5. It throws if
                            // neither form parses.
                            c.TimeBase = double.TryParse(timeBase.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out tb) ? tb : double.Parse(timeBase.Value);
                        }

                        XElement dynamicAllocation = dataSetting.Element("DynamicAllocation");

                        if (dynamicAllocation != null)
                        {

                            // Compared in lower case, so Enable and ENABLE also turn it on; any
                            // other text, including an empty element, turns it off.
                            if (dynamicAllocation.Value.ToLower() == "enable")
                            {
                                c.DynamicAllocation = true;
                            }
                            else
                            {
                                c.DynamicAllocation = false;
                            }

                        }

                        XElement gainIndex = dataSetting.Element("GainIndex");

                        if (gainIndex != null)
                        {

                            c.GainIndex = int.Parse(gainIndex.Value);


                        }

                        XElement initialVolume = dataSetting.Element("InitialVolume");

                        if (initialVolume != null)
                        {

                            c.InitialVolume = int.Parse(initialVolume.Value);


                        }

                        XElement noiseFilter = dataSetting.Element("NoiseFilter");

                        if (noiseFilter != null)
                        {
                            // Convert.ToBoolean accepts true or false in any letter case and
                            // throws on other text such as 1 or yes.
                            c.NoiseFilter = Convert.ToBoolean(noiseFilter.Value);
                        }

                        XElement pwmCurrent = dataSetting.Element("PwmCurrent");

                        if (pwmCurrent != null)
                        {

                            c.PwmCurrent = (PwmCurrentType)Enum.Parse(typeof(PwmCurrentType), pwmCurrent.Value);

                        }



                        project.DataSetting = c;
                    }
                }
            }

            return project;
        }

        public static void SaveNewMprFileAs(MprFile mprFile, string filePath)
        {
            // A null project is ignored without any message.
            if (mprFile == null)
            {
                return;
            }

            try
            {
                MprFileWriter mprFileWriter = new MprFileWriter();
                mprFileWriter.Write(mprFile, filePath);

            }
            catch (Exception ex)
            {
                // Write errors are shown to the user and not rethrown, so the caller gets no
                // signal that the save failed.
                MessageBox.Show(ex.Message);
            }
            // Forces a garbage collection after every save attempt, whether the write succeeded or
            // not.
            GC.Collect();
        }
    }
}
