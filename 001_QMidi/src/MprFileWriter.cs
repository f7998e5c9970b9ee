/*
 * Serializes an in-memory MprFile project model into an indented UTF-8 XML file. Write is the only
 * public entry point: it calls one private Convert method per top-level section and adds each
 * returned XElement under an MprProjectFile root. Most converters return null when their source
 * object is null, so callers can leave that section out. List converters wrap per-item converters,
 * and demo configs are sent by runtime type to one builder per config class. The class has no
 * fields, so calls share no state; the file layout is set by the element names, the attribute
 * names and the order of the Add calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Q_Midi
{
    /// <summary>
    /// MPR INFO
    /// MPR 文件写入
    /// </summary>
    public class MprFileWriter
    {
        #region 转换成程序集内对应的XElement子元素

        /// <summary>
        /// Writes the four System.Version components as attributes of a FormatVersion element, or
        /// returns null for a null version so Write leaves the element out. System.Version reports
        /// -1 for components it was built without, so new Version(1, 2) produces Major="1"
        /// Minor="2" Build="-1" Revision="-1".
        /// </summary>
        private XElement ConvertFormatVersionElement(System.Version version)
        {
            XElement element = null;
            if (version != null)
            {
                element = new XElement("FormatVersion");
                element.SetAttributeValue("Major", version.Major.ToString());
                element.SetAttributeValue("Minor", version.Minor.ToString());
                element.SetAttributeValue("Build", version.Build.ToString());
                element.SetAttributeValue("Revision", version.Revision.ToString());
            }
            return element;
        }

        /// <summary>
        /// Uses the same four-part version layout as FormatVersion and adds a Name attribute. A
        /// null toolInformation yields null, and Write then omits the element.
        /// </summary>
        private XElement ConvertToolInformationElement(ToolInformation toolInformation)
        {
            XElement element = null;
            if (toolInformation != null)
            {
                element = new XElement("ToolInformation");
                element.SetAttributeValue("Name", toolInformation.Name);
                element.SetAttributeValue("Major", toolInformation.Version.Major.ToString());
                element.SetAttributeValue("Minor", toolInformation.Version.Minor.ToString());
                element.SetAttributeValue("Build", toolInformation.Version.Build.ToString());
                element.SetAttributeValue("Revision", toolInformation.Version.Revision.ToString());
            }
            return element;
        }


        /// <summary>
        /// Shared helper for every range-like child: Loop and the four ADSR phases. Unlike the
        /// other converters it never returns null, so its callers check the source range for null
        /// before calling it. Start and End arrive as longs, which SetAttributeValue writes in
        /// invariant numeric form.
        /// </summary>
        private XElement ConvertStartEndElement(string name, long start, long end)
        {
            XElement element = new XElement(name);
            element.SetAttributeValue("Start", start);
            element.SetAttributeValue("End", end);
            return element;
        }

        /// <summary>
        /// 转换 WavFileElement
        /// </summary>
        /// <param name="wavFile"></param>
        /// <returns></returns>
        private XElement ConvertWavFileElement(WavFile wavFile)
        {
            // A null wavFile yields null, so the Ev1 and Ev2 file converters can skip the WavFile
            // child.
            XElement element = null;
            if (wavFile != null)
            {
                element = new XElement("WavFile");
                // Only the last path segment is kept, so a FilePath of sounds\piano.wav is stored
                // as piano.wav and the directory is dropped. An empty FilePath makes GetFileName
                // return an empty string, which the next test replaces with wavFile.Name.
                string fileName = Path.GetFileName(wavFile.FilePath);
                if (wavFile.FilePath == string.Empty || wavFile.FilePath == "")
                {
                    fileName = wavFile.Name; 
                }
                // If FilePath is null, GetFileName returns null and neither empty-string test
                // matches. fileName then stays null, and SetAttributeValue with a null value
                // writes no Name attribute at all.
                element.SetAttributeValue("Name", fileName);
                element.SetAttributeValue("BasePitch", wavFile.BasePitch);

                element.SetAttributeValue("SampleRate", wavFile.SampleRate);

                // Integer division halves SampleDataLength: 44100 gives a SampleCount of 22050,
                // and an odd length such as 7 gives 3, dropping the remainder. Only this count is
                // stored; the raw length is not written.
                long sampleCount = wavFile.SampleDataLength / 2;
                element.SetAttributeValue("SampleCount", sampleCount);

                // Loop is optional; when LoopRange is null the WavFile element ends up with
                // attributes only and no children.
                if (wavFile.LoopRange != null)
                {
                    XElement subElement = ConvertStartEndElement("Loop", wavFile.LoopRange.Start, wavFile.LoopRange.End);
                    element.Add(subElement);
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 EnvNodeElement
        /// </summary>
        /// <param name="envNode"></param>
        /// <returns></returns>
        private XElement ConvertEnvNodeElement(INode envNode)
        {
            // Serializes one node of the INode-based envelope lists that Ev1 and Ev2 files carry.
            XElement element = null;
            if (envNode != null)
            {
                element = new XElement("EnvNode");
                // The runtime class decides the type: a CurveNode, or any subclass of it, is
                // written as Curve, and every other INode implementation falls through to Line.
                if (envNode is CurveNode)
                {
                    element.SetAttributeValue("Type", "Curve");
                }
                else
                {
                    element.SetAttributeValue("Type", "Line");
                }
                element.SetAttributeValue("Abscissa", envNode.Abscissa);
                element.SetAttributeValue("Ordinate", envNode.Ordinate);
            }
            return element;
        }

        /// <summary>
        /// 转换 EnvNodesElement
        /// </summary>
        /// <param name="envNodes"></param>
        /// <returns></returns>
        private XElement ConvertEnvNodesElement(List<INode> envNodes)
        {
            // Wraps the nodes in list order under EnvNodes. A null list yields null, an empty list
            // yields an empty EnvNodes element, and null entries are skipped because
            // ConvertEnvNodeElement returns null for them.
            XElement element = null;
            if (envNodes != null)
            {
                element = new XElement("EnvNodes");
                foreach (INode envNode in envNodes)
                {
                    XElement subElement = ConvertEnvNodeElement(envNode);
                    if(subElement != null ) { element.Add(subElement); }
                }
            }
            return element;
        }

        /// <summary>
        /// Counterpart of ConvertEnvNodeElement for the EnvNode class, producing the same EnvNode
        /// markup. Here the kind comes from the Type property instead of the runtime class, and any
        /// value other than EnvNodeType.Curve is written as Line.
        /// </summary>
        private XElement ConvertEnvNodeElement2(EnvNode envNode)
        {
            XElement element = null;
            if (envNode != null)
            {
                element = new XElement("EnvNode");
                if(envNode.Type == EnvNodeType.Curve)
                {
                    element.SetAttributeValue("Type", "Curve");
                }
                else
                {
                    element.SetAttributeValue("Type", "Line");
                }
                
                element.SetAttributeValue("Abscissa", envNode.Abscissa);
                element.SetAttributeValue("Ordinate", envNode.Ordinate);
            }
            return element;
        }

        /// <summary>
        /// Used only for AdsrEnvFile node lists. It has the same null, empty and null-entry
        /// behaviour as ConvertEnvNodesElement, so both node models end up in identical
        /// EnvNodes/EnvNode markup.
        /// </summary>
        private XElement ConvertEnvNodesElement2(List<EnvNode> envNodes)
        {
            XElement element = null;
            if (envNodes != null)
            {
                element = new XElement("EnvNodes");
                foreach (EnvNode envNode in envNodes)
                {
                    XElement subElement = ConvertEnvNodeElement2(envNode);
                    if(subElement != null)
                    {
                        element.Add(subElement);
                    }
                    
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 AdsrElement
        /// </summary>
        /// <param name="adsr"></param>
        /// <returns></returns>
        private XElement ConvertAdsrElement(ADSR adsr)
        {
            // Each of the four phases is optional and goes through ConvertStartEndElement. Present
            // phases always appear in Attack, Decay, Sustain, Release order. An ADSR whose four
            // phases are all null still produces an empty ADSR element, not null.
            XElement element = null;
            if (adsr != null)
            {
                element = new XElement("ADSR");
                if (adsr.Attack != null)
                {
                    XElement subElement = ConvertStartEndElement("Attack", adsr.Attack.Start, adsr.Attack.End);
                    element.Add(subElement);
                }

                if (adsr.Decay != null)
                {
                    XElement subElement = ConvertStartEndElement("Decay", adsr.Decay.Start, adsr.Decay.End);
                    element.Add(subElement);
                }

                if (adsr.Sustain != null)
                {
                    XElement subElement = ConvertStartEndElement("Sustain", adsr.Sustain.Start, adsr.Sustain.End);
                    element.Add(subElement);
                }

                if (adsr.Release != null)
                {
                    XElement subElement = ConvertStartEndElement("Release", adsr.Release.Start, adsr.Release.End);
                    element.Add(subElement);
                }
            }
            return element;
        }

        #endregion 转换成程序集内对应的XElement子元素

        #region 子定义

        private XElement ConvertMidiFileElement(MidiFile midiFile)
        {
            // Builds one MidiFile subtree with three wrapper children, Markers, Tracks and
            // Channels, in that order; all three are written even when a collection is empty. The
            // collections are iterated with foreach, so Markers, Tracks and Channels must not be
            // null when midiFile itself is set.
            XElement element = null;
            if (midiFile != null)
            {
                element = new XElement("MidiFile");
                element.SetAttributeValue("Name", midiFile.Name);
                element.SetAttributeValue("IsSelected", midiFile.IsSelected);

                XElement subXElement0 = new XElement("Markers");
                foreach (Marker marker in midiFile.Markers)
                {
                    // Each marker keeps its scalar fields as attributes and its colour as a nested
                    // Color child with separate R, G and B attributes.
                    XElement subXElement1 = new XElement("Marker");
                    subXElement1.SetAttributeValue("Text", marker.Text);
                    subXElement1.SetAttributeValue("AbsoluteTime", marker.AbsoluteTime);
                    subXElement1.SetAttributeValue("Remark", marker.Remark);
                    // MarkerType is stored through ToString, so the attribute holds the value's
                    // text form; for an enum that is the member name, not its number.
                    subXElement1.SetAttributeValue("MarkerType", marker.MarkerType.ToString());
                    subXElement1.SetAttributeValue("Track", marker.Track);

                    XElement subXElement2 = new XElement("Color");
                    subXElement2.SetAttributeValue("R", marker.Color.R);
                    subXElement2.SetAttributeValue("G", marker.Color.G);
                    subXElement2.SetAttributeValue("B", marker.Color.B);

                    subXElement1.Add(subXElement2);

                    subXElement0.Add(subXElement1);
                }
                element.Add(subXElement0);

                XElement subXElement3 = new XElement("Tracks");
                foreach (Track track in midiFile.Tracks)
                {
                    // A track becomes an attribute-only Track element carrying just Number, Key
                    // and Volume.
                    XElement subXElement1 = new XElement("Track");
                    subXElement1.SetAttributeValue("Number", track.Number);
                    subXElement1.SetAttributeValue("Key", track.Key);
                    subXElement1.SetAttributeValue("Volume", track.Volume);

                    subXElement3.Add(subXElement1);
                }
                element.Add(subXElement3);

                XElement subXElement4 = new XElement("Channels");
                foreach (Channel channel in midiFile.Channels)
                {
                    // Each channel nests one PatchChange child per entry of PatchChanges, in list
                    // order. A channel with an empty PatchChanges list appears with only its
                    // Number and IsConverted attributes.
                    XElement subXElement1 = new XElement("Channel");
                    subXElement1.SetAttributeValue("Number", channel.Number);
                    subXElement1.SetAttributeValue("IsConverted", channel.IsConverted);

                    foreach(var patchChange in channel.PatchChanges)
                    {
                        XElement subXElement2 = new XElement("PatchChange");
                        subXElement2.SetAttributeValue("IsPercussion", patchChange.IsPercussion);
                        subXElement2.SetAttributeValue("OriginalPatch", patchChange.OriginalPatch);
                        subXElement2.SetAttributeValue("NewPatch", patchChange.NewPatch);
                        subXElement1.Add(subXElement2);
                    }
                    subXElement4.Add(subXElement1);
                }
                element.Add(subXElement4);
            }
            return element;
        }

        /// <summary>
        /// 转换 MidiFilesElement
        /// </summary>
        /// <param name="midiFiles"></param>
        /// <returns></returns>
        private XElement ConvertMidiFilesElement(List<MidiFile> midiFiles)
        {
            // This converter adds each result without a null test, but XContainer.Add ignores null
            // content, so a null entry in midiFiles still produces no element. An empty list
            // yields an empty MidiFiles element.
            XElement element = null;
            if (midiFiles != null)
            {
                element = new XElement("MidiFiles");
                foreach (MidiFile midiFile in midiFiles)
                {
                    XElement subElement = ConvertMidiFileElement(midiFile);
                    element.Add(subElement);
                }
            }
            return element;
        }


        private XElement ConvertMidiPackFileElement(MidiPackFile midiPackFile)
        {
            // MidiPackFile places its MidiFile elements directly under itself, with no MidiFiles
            // wrapper in between, so a pack's files are its immediate MidiFile children. The
            // pack's MidiFiles collection is iterated with foreach and must be present.
            XElement element = null;
            if (midiPackFile != null)
            {
                element = new XElement("MidiPackFile");
                element.SetAttributeValue("Name", midiPackFile.Name);
                element.SetAttributeValue("IsSelected", midiPackFile.IsSelected);

                foreach (MidiFile midiFile in midiPackFile.MidiFiles)
                {
                    XElement subElement = ConvertMidiFileElement(midiFile);
                    if (subElement != null)
                    {
                        element.Add(subElement);
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 MidiPackFilesElement
        /// </summary>
        /// <param name="midiPackFiles"></param>
        /// <returns></returns>
        private XElement ConvertMidiPackFilesElement(List<MidiPackFile> midiPackFiles)
        {
            // Behaves like ConvertMidiFilesElement: null entries drop out because Add ignores
            // null, and an empty list gives an empty MidiPackFiles element.
            XElement element = null;
            if (midiPackFiles != null)
            {
                element = new XElement("MidiPackFiles");
                foreach (MidiPackFile midiPackFile in midiPackFiles)
                {
                    XElement subElement = ConvertMidiPackFileElement(midiPackFile);
                    element.Add(subElement);
                }
            }
            return element;
        }

        //EnvFile
        /// <summary>
        /// 转换 Ev1FileElement
        /// </summary>
        /// <param name="ev1File"></param>
        /// <returns></returns>
        private XElement ConvertEv1FileElement(EnvFile ev1File)
        {
            // Ev1File takes its Name attribute from the EnvFile's FileName property, while the
            // other entry types use Name. It writes only the WavFile and EnvNodes children, so any
            // ADSR on the same EnvFile object is not written in this layout.
            XElement element = null;
            if (ev1File != null)
            {
                element = new XElement("Ev1File");
                element.SetAttributeValue("Name", ev1File.FileName);

                XElement wavFileElement = ConvertWavFileElement(ev1File.WavFile);
                if (wavFileElement != null)
                {
                    element.Add(wavFileElement);
                }

                // Ev1 and Ev2 entries share the INode-based node converter; a null EnvNodes list
                // simply leaves the child out.
                XElement envNodeseElement = ConvertEnvNodesElement(ev1File.EnvNodes);
                if (envNodeseElement != null)
                {
                    element.Add(envNodeseElement);
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 Ev1FilesElement
        /// </summary>
        /// <param name="ev1Files"></param>
        /// <returns></returns>
        private XElement ConvertEv1FilesElement(List<EnvFile> ev1Files)
        {
            XElement element = null;
            if (ev1Files != null)
            {
                element = new XElement("Ev1Files");
                foreach (EnvFile ev1File in ev1Files)
                {
                    XElement subElement = ConvertEv1FileElement(ev1File);
                    if (subElement != null)
                    {
                        element.Add(subElement);
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 Ev2FileElement
        /// </summary>
        /// <param name="ev2File"></param>
        /// <returns></returns>
        private XElement ConvertEv2FileElement(EnvFile ev2File)
        {
            // Same layout as Ev1File under a different element name, plus a trailing ADSR child.
            // The children come out as WavFile, EnvNodes, ADSR, and each is omitted when its
            // source is null.
            XElement element = null;
            if (ev2File != null)
            {
                element = new XElement("Ev2File");
                element.SetAttributeValue("Name", ev2File.FileName);

                XElement wavFileElement = ConvertWavFileElement(ev2File.WavFile);
                if (wavFileElement != null)
                {
                    element.Add(wavFileElement);
                }

                XElement envNodeseElement = ConvertEnvNodesElement(ev2File.EnvNodes);
                if (envNodeseElement != null)
                {
                    element.Add(envNodeseElement);
                }

                XElement adsrElement = ConvertAdsrElement(ev2File.ADSR);
                if (adsrElement != null)
                {
                    element.Add(adsrElement);
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 Ev2FilesElement
        /// </summary>
        /// <param name="ev2Files"></param>
        /// <returns></returns>
        private XElement ConvertEv2FilesElement(List<EnvFile> ev2Files)
        {
            // Wraps Ev2 entries under Ev2Files, skipping null entries explicitly; an empty list
            // still gives an empty wrapper.
            XElement element = null;
            if (ev2Files != null)
            {
                element = new XElement("Ev2Files");
                foreach (EnvFile ev2File in ev2Files)
                {
                    XElement subElement = ConvertEv2FileElement(ev2File);
                    if (subElement != null)
                    {
                        element.Add(subElement);
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 AdsrEnvFileElement
        /// </summary>
        /// <param name="envFile"></param>
        /// <returns></returns>
        private XElement ConvertAdsrEnvFileElement(AdsrEnvFile envFile)
        {
            // AdsrEnvFile writes a Name attribute and an EnvNodes child. The child is built from
            // the EnvNode list, not from the INode list that Ev1 and Ev2 entries use.
            XElement element = null;
            if (envFile != null)
            {
                element = new XElement("AdsrEnvFile");
                element.SetAttributeValue("Name", envFile.Name);

                XElement envNodeseElement = ConvertEnvNodesElement2(envFile.EnvNodes);
                if (envNodeseElement != null)
                {
                    element.Add(envNodeseElement);
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 EnvFilesElement
        /// </summary>
        /// <param name="envFiles"></param>
        /// <returns></returns>
        private XElement ConvertEnvFilesElement(List<AdsrEnvFile> envFiles)
        {
            // The wrapper is named EnvFiles although its children are AdsrEnvFile elements; a
            // reader has to look for that child name inside EnvFiles.
            XElement element = null;
            if (envFiles != null)
            {
                element = new XElement("EnvFiles");
                foreach (AdsrEnvFile envFile in envFiles)
                {
                    XElement subElement = ConvertAdsrEnvFileElement(envFile);
                    if (subElement != null)
                    {
                        element.Add(subElement);
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 EnvelopeFileElement
        /// </summary>
        /// <param name="envelpoeFile"></param>
        /// <returns></returns>
        private XElement ConvertEnvelopeFileElement(EnvelpoeFile envelpoeFile)
        {
            // EnvelopeFile records only the Name attribute; no other property of the object is
            // written.
            XElement element = null;
            if (envelpoeFile != null)
            {
                element = new XElement("EnvelopeFile");
                element.SetAttributeValue("Name", envelpoeFile.Name);
            }
            return element;
        }

        /// <summary>
        /// 转换 EnvelopeFilesElement
        /// </summary>
        /// <param name="envelpoeFiles"></param>
        /// <returns></returns>
        private XElement ConvertEnvelopeFilesElement(List<EnvelpoeFile> envelpoeFiles)
        {
            XElement element = null;
            if (envelpoeFiles != null)
            {
                element = new XElement("EnvelopeFiles");
                foreach (EnvelpoeFile envelpoeFile in envelpoeFiles)
                {
                    XElement subElement = ConvertEnvelopeFileElement(envelpoeFile);
                    if (subElement != null)
                    {
                        element.Add(subElement);
                    }
                }
            }
            return element;
        }

       

        /// <summary>
        /// 转换 InstrumentFileElement
        /// </summary>
        /// <param name="instrumentFile"></param>
        /// <returns></returns>
        private XElement ConvertInstrumentFileElement(InstrumentFile instrumentFile)
        {
            // InstrumentFile records only Name and BasePitch, as attributes with no children.
            XElement element = null;
            if (instrumentFile != null)
            {
                element = new XElement("InstrumentFile");
                element.SetAttributeValue("Name", instrumentFile.Name);
                element.SetAttributeValue("BasePitch", instrumentFile.BasePitch);
            }
            return element;
        }

        /// <summary>
        /// 转换 InstrumentFilesElement
        /// </summary>
        /// <param name="instrumentFiles"></param>
        /// <returns></returns>
        private XElement ConvertInstrumentFilesElement(List<InstrumentFile> instrumentFiles)
        {
            XElement element = null;
            if (instrumentFiles != null)
            {
                element = new XElement("InstrumentFiles");
                foreach (InstrumentFile instrumentFile in instrumentFiles)
                {
                    XElement subElement = ConvertInstrumentFileElement(instrumentFile);
                    if (subElement != null)
                    {
                        element.Add(subElement);
                    }
                }
            }
            return element;
        }

        private XElement ConvertNy5PlusDemoConfigElement(IDemoConfig demoConfig)
        {
            // Returns null both for a null config and for a config that is not a
            // Ny5PlusDemoConfig, so calling it with another config type writes nothing instead of
            // throwing.
            XElement element = null;
            if (demoConfig != null)
            {
                if (demoConfig is Ny5PlusDemoConfig)
                {
                    // After the is test, as cannot yield null, so config and demoConfig refer to
                    // the same object from here on.
                    Ny5PlusDemoConfig config = demoConfig as Ny5PlusDemoConfig;
                    element = new XElement("Ny5PlusDemoConfig");
                    element.SetAttributeValue("Name", demoConfig.Name);

                    XElement projectTypeElement = new XElement("ProjectType");
                    projectTypeElement.SetAttributeValue("Type", config.ProjectType.ToString());

                    XElement toneSubpatchMaximumElement = new XElement("ToneSubpatchMaximum");
                    toneSubpatchMaximumElement.SetAttributeValue("Value", config.ToneSubpatchMaximum.ToString());

                    XElement dynamicAllocationElement = new XElement("DynamicAllocation");
                    dynamicAllocationElement.SetAttributeValue("Enable", config.DynamicAllocation.ToString());

                    XElement volumeElement = new XElement("Volume");
                    volumeElement.SetAttributeValue("Value", config.Volume.ToString());

                    XElement systemClockElement = new XElement("SystemClock");
                    systemClockElement.SetAttributeValue("Hz", config.SystemClock.ToString());

                    XElement voiceOutputElement = new XElement("VoiceOutput");
                    // VoiceOutput and PwmCurrent go to SetAttributeValue as objects rather than
                    // through ToString. LINQ to XML formats them itself and leaves the attribute
                    // out if the value is null.
                    voiceOutputElement.SetAttributeValue("Type", config.VoiceOutput);
                    

                    XElement pwmCurrentElement = new XElement("PwmCurrent");
                    pwmCurrentElement.SetAttributeValue("Type", config.PwmCurrent);


                    
                    XElement noiseFilterElement = new XElement("NoiseFilter");
                    noiseFilterElement.SetAttributeValue("Enable", config.NoiseFilter.ToString());

                    XElement shiftPitchElement = new XElement("ShiftPitch");
                    shiftPitchElement.SetAttributeValue("Enable", config.EnableShiftPitch.ToString());

                    XElement shiftSemitonesElement = new XElement("ShiftSemitones");
                    shiftSemitonesElement.SetAttributeValue("Value", config.ShiftSemitone.ToString());

                    // Children appear in the order of these Add calls, not the order they were
                    // created. SystemClock is created before VoiceOutput and PwmCurrent but is
                    // written after them.
                    element.Add(projectTypeElement);
                    element.Add(toneSubpatchMaximumElement);
                    element.Add(dynamicAllocationElement);
                    element.Add(volumeElement);
                    element.Add(voiceOutputElement);                    
                    element.Add(pwmCurrentElement);
                    element.Add(systemClockElement);
                    
                    element.Add(noiseFilterElement);

                    element.Add(shiftPitchElement);
                    element.Add(shiftSemitonesElement);



                    // The velocity and timing settings are appended after the pitch-shift pair and
                    // close the element. TimeInterval, TimeBase and DecayTime all use an attribute
                    // named Ms, giving fourteen children in total.
                    XElement linearVelocityElement = new XElement("LinearVelocity");
                    linearVelocityElement.SetAttributeValue("Enable", config.LinearVelocity.ToString());

                    XElement timeIntervalElement = new XElement("TimeInterval");
                    timeIntervalElement.SetAttributeValue("Ms", config.TimeInterval.ToString());

                    XElement timeBaseElement = new XElement("TimeBase");
                    timeBaseElement.SetAttributeValue("Ms", config.TimeBase.ToString());

                    XElement decayTimeElement = new XElement("DecayTime");
                    decayTimeElement.SetAttributeValue("Ms", config.DecayTime.ToString());

                    element.Add(linearVelocityElement);
                    element.Add(timeIntervalElement);
                    element.Add(timeBaseElement);
                    element.Add(decayTimeElement);

                }
            }
            return element;
        }

        private XElement ConvertNy6DemoConfigElement(IDemoConfig demoConfig)
        {
            // Same shape as the Ny5Plus builder without ProjectType, ToneSubpatchMaximum and the
            // pitch-shift settings. Here the children are added in the order they are created.
            XElement element = null;
            if (demoConfig != null)
            {
                if (demoConfig is Ny6DemoConfig)
                {
                    Ny6DemoConfig config = demoConfig as Ny6DemoConfig;
                    element = new XElement("Ny6DemoConfig");
                    element.SetAttributeValue("Name", demoConfig.Name);
                    
                    
                    XElement dynamicAllocationElement = new XElement("DynamicAllocation");
                    dynamicAllocationElement.SetAttributeValue("Enable", config.DynamicAllocation.ToString());

                    XElement volumeElement = new XElement("Volume");
                    volumeElement.SetAttributeValue("Value", config.Volume.ToString());

                    XElement voiceOutputElement = new XElement("VoiceOutput");
                    voiceOutputElement.SetAttributeValue("Type", config.VoiceOutput);

                    XElement pwmCurrentElement = new XElement("PwmCurrent");
                    pwmCurrentElement.SetAttributeValue("Type", config.PwmCurrent);

                    XElement systemClockElement = new XElement("SystemClock");
                    systemClockElement.SetAttributeValue("Hz", config.SystemClock.ToString());

                    XElement noiseFilterElement = new XElement("NoiseFilter");
                    noiseFilterElement.SetAttributeValue("Enable", config.NoiseFilter.ToString());




                    // The first group comes out as DynamicAllocation, Volume, VoiceOutput,
                    // PwmCurrent, SystemClock and NoiseFilter. LinearVelocity, TimeInterval,
                    // TimeBase and DecayTime follow, for ten children in total.
                    element.Add(dynamicAllocationElement);
                    element.Add(volumeElement);
                    element.Add(voiceOutputElement);
                    element.Add(pwmCurrentElement);
                    element.Add(systemClockElement);
                    element.Add(noiseFilterElement);


                    XElement linearVelocityElement = new XElement("LinearVelocity");
                    linearVelocityElement.SetAttributeValue("Enable", config.LinearVelocity.ToString());

                    XElement timeIntervalElement = new XElement("TimeInterval");
                    timeIntervalElement.SetAttributeValue("Ms", config.TimeInterval.ToString());

                    XElement timeBaseElement = new XElement("TimeBase");
                    timeBaseElement.SetAttributeValue("Ms", config.TimeBase.ToString());

                    XElement decayTimeElement = new XElement("DecayTime");
                    decayTimeElement.SetAttributeValue("Ms", config.DecayTime.ToString());

                    element.Add(linearVelocityElement);
                    element.Add(timeIntervalElement);
                    element.Add(timeBaseElement);
                    element.Add(decayTimeElement);
                }
            }
            return element;
        }

        private XElement ConvertNy7aDemoConfigElement(IDemoConfig demoConfig)
        {
            // Ny7a writes the same ten children as Ny6 and inserts CrossFade at the start of the
            // second group, giving eleven.
            XElement element = null;
            if (demoConfig != null)
            {
                if (demoConfig is Ny7aDemoConfig)
                {
                    Ny7aDemoConfig config = demoConfig as Ny7aDemoConfig;
                    element = new XElement("Ny7aDemoConfig");
                    element.SetAttributeValue("Name", demoConfig.Name);

                    XElement dynamicAllocationElement = new XElement("DynamicAllocation");
                    dynamicAllocationElement.SetAttributeValue("Enable", config.DynamicAllocation.ToString());

                    XElement volumeElement = new XElement("Volume");
                    volumeElement.SetAttributeValue("Value", config.Volume.ToString());

                    XElement voiceOutputElement = new XElement("VoiceOutput");
                    voiceOutputElement.SetAttributeValue("Type", config.VoiceOutput);

                    XElement pwmCurrentElement = new XElement("PwmCurrent");
                    pwmCurrentElement.SetAttributeValue("Type", config.PwmCurrent);

                    XElement systemClockElement = new XElement("SystemClock");
                    systemClockElement.SetAttributeValue("Hz", config.SystemClock.ToString());

                    XElement noiseFilterElement = new XElement("NoiseFilter");
                    noiseFilterElement.SetAttributeValue("Enable", config.NoiseFilter.ToString());




                    element.Add(dynamicAllocationElement);
                    element.Add(volumeElement);
                    element.Add(voiceOutputElement);
                    element.Add(pwmCurrentElement);
                    element.Add(systemClockElement);
                    element.Add(noiseFilterElement);


                    XElement crossFadeElement = new XElement("CrossFade");
                    crossFadeElement.SetAttributeValue("Enable", config.CrossFade.ToString());
                    XElement linearVelocityElement = new XElement("LinearVelocity");
                    linearVelocityElement.SetAttributeValue("Enable", config.LinearVelocity.ToString());

                    XElement timeIntervalElement = new XElement("TimeInterval");
                    timeIntervalElement.SetAttributeValue("Ms", config.TimeInterval.ToString());

                    XElement timeBaseElement = new XElement("TimeBase");
                    timeBaseElement.SetAttributeValue("Ms", config.TimeBase.ToString());

                    XElement decayTimeElement = new XElement("DecayTime");
                    decayTimeElement.SetAttributeValue("Ms", config.DecayTime.ToString());

                    // CrossFade is added before LinearVelocity, so it sits right after NoiseFilter
                    // in the output.
                    element.Add(crossFadeElement);
                    element.Add(linearVelocityElement);
                    element.Add(timeIntervalElement);
                    element.Add(timeBaseElement);
                    element.Add(decayTimeElement);
                }
            }
            return element;
        }

        private XElement ConvertNy7bcDemoConfigElement(IDemoConfig demoConfig)
        {
            // Ny7bc follows the Ny7a layout and differs only in the fourth child of the first
            // group.
            XElement element = null;
            if (demoConfig != null)
            {
                if (demoConfig is Ny7bcDemoConfig)
                {
                    Ny7bcDemoConfig config = demoConfig as Ny7bcDemoConfig;
                    element = new XElement("Ny7bcDemoConfig");
                    element.SetAttributeValue("Name", demoConfig.Name);


                    XElement dynamicAllocationElement = new XElement("DynamicAllocation");
                    dynamicAllocationElement.SetAttributeValue("Enable", config.DynamicAllocation.ToString());

                    XElement volumeElement = new XElement("Volume");
                    volumeElement.SetAttributeValue("Value", config.Volume.ToString());

                    XElement voiceOutputElement = new XElement("VoiceOutput");
                    voiceOutputElement.SetAttributeValue("Type", config.VoiceOutput);

                    // The fourth child here is a PushPullGain element with a Value attribute taken
                    // from config.PushPullGain. The Ny6 and Ny7a layouts write PwmCurrent with a
                    // Type attribute in that position. The local variable keeps the name
                    // pwmCurrentElement.
                    XElement pwmCurrentElement = new XElement("PushPullGain");
                    pwmCurrentElement.SetAttributeValue("Value", config.PushPullGain.ToString());


                    XElement systemClockElement = new XElement("SystemClock");
                    systemClockElement.SetAttributeValue("Hz", config.SystemClock.ToString());

                    XElement noiseFilterElement = new XElement("NoiseFilter");
                    noiseFilterElement.SetAttributeValue("Enable", config.NoiseFilter.ToString());




                    element.Add(dynamicAllocationElement);
                    element.Add(volumeElement);
                    element.Add(voiceOutputElement);
                    element.Add(pwmCurrentElement);
                    element.Add(systemClockElement);
                    element.Add(noiseFilterElement);



                    XElement crossFadeElement = new XElement("CrossFade");
                    crossFadeElement.SetAttributeValue("Enable", config.CrossFade.ToString());
                    XElement linearVelocityElement = new XElement("LinearVelocity");
                    linearVelocityElement.SetAttributeValue("Enable", config.LinearVelocity.ToString());

                    XElement timeIntervalElement = new XElement("TimeInterval");
                    timeIntervalElement.SetAttributeValue("Ms", config.TimeInterval.ToString());

                    XElement timeBaseElement = new XElement("TimeBase");
                    timeBaseElement.SetAttributeValue("Ms", config.TimeBase.ToString());

                    XElement decayTimeElement = new XElement("DecayTime");
                    decayTimeElement.SetAttributeValue("Ms", config.DecayTime.ToString());

                    element.Add(crossFadeElement);
                    element.Add(linearVelocityElement);
                    element.Add(timeIntervalElement);
                    element.Add(timeBaseElement);
                    element.Add(decayTimeElement);
                }
            }
            return element;
        }

        private XElement ConvertNy8LDemoConfigElement(IDemoConfig demoConfig)
        {
            // Ny8L has a flat layout: Name, Oscillator, Tone1 and Tone2 all become attributes of
            // the Ny8LDemoConfig element, and no child elements are written.
            XElement element = null;
            if (demoConfig != null)
            {
                if (demoConfig is Ny8LDemoConfig)
                {
                    Ny8LDemoConfig config = demoConfig as Ny8LDemoConfig;
                    element = new XElement("Ny8LDemoConfig");
                    element.SetAttributeValue("Name", config.Name);

                    element.SetAttributeValue("Oscillator", config.Oscillator);
                    element.SetAttributeValue("Tone1", config.Tone1);
                    element.SetAttributeValue("Tone2", config.Tone2);
                }
            }
            return element;
        }

        private XElement ConvertNxpDemoConfigElement(IDemoConfig demoConfig)
        {
            // Only Nx1DemoConfig is handled, and the element is named Nx1DemoConfig. Any other
            // config type returns null, as in the other per-type builders.
            XElement element = null;
            if (demoConfig != null)
            {
                if (demoConfig is Nx1DemoConfig)
                {
                    Nx1DemoConfig config = demoConfig as Nx1DemoConfig;
                    element = new XElement("Nx1DemoConfig");
                    element.SetAttributeValue("Name", demoConfig.Name);

                    XElement icBodyElement = new XElement("IcBody");
                    icBodyElement.SetAttributeValue("Value", config.IcBody.ToString());

                    XElement volumeElement = new XElement("Volume");
                    volumeElement.SetAttributeValue("Value", config.Volume.ToString());

                    XElement highClockFrequencyElement = new XElement("HighClockFrequency");
                    highClockFrequencyElement.SetAttributeValue("Value", config.HighClockFrequency.ToString());

                    XElement sampleRateElement = new XElement("SampleRate");
                    sampleRateElement.SetAttributeValue("Value", config.SampleRate.ToString());

                    // This Channel element carries a Count attribute taken from ChannelCount. It
                    // is unrelated to the Channel elements written under MidiFile/Channels.
                    XElement channelElement = new XElement("Channel");
                    channelElement.SetAttributeValue("Count", config.ChannelCount.ToString());

                    XElement voiceOutputElement = new XElement("VoiceOutput");
                    voiceOutputElement.SetAttributeValue("Type", config.VoiceOutput);

                    XElement pushPullGainElement = new XElement("PushPullGain");
                    pushPullGainElement.SetAttributeValue("Value", config.PushPullGain.ToString());

                    XElement pwmCurrentElement = new XElement("PwmCurrent");
                    pwmCurrentElement.SetAttributeValue("Type", config.PwmCurrent.ToString());

                    XElement speakerElement = new XElement("Speaker");
                    speakerElement.SetAttributeValue("Impedance", config.SpeakerImpedance.ToString());

                    XElement noiseFilterElement = new XElement("NoiseFilter");
                    noiseFilterElement.SetAttributeValue("Enable", config.NoiseFilter.ToString());

                    XElement shiftPitchElement = new XElement("ShiftPitch");
                    shiftPitchElement.SetAttributeValue("Enable", config.EnableShiftPitch.ToString());

                    XElement shiftSemitonesElement = new XElement("ShiftSemitones");
                    shiftSemitonesElement.SetAttributeValue("Value", config.ShiftSemitone.ToString());

                    XElement cpuLoadingAnalysisElement = new XElement("CpuLoadingAnalysis");
                    cpuLoadingAnalysisElement.SetAttributeValue("Enable", config.EnableCpuLoadingAnalysis.ToString());

                    XElement cpuLoadingChannelCountElement = new XElement("CpuLoadingChannelCount");
                    cpuLoadingChannelCountElement.SetAttributeValue("Count", config.CpuLoadingChannelCount.ToString());

                    // DataStorage, SpiAccessMode, ConvertAllTimbres and Interpolation are passed
                    // as objects, so SetAttributeValue formats them and leaves out any attribute
                    // whose value is null.
                    XElement dataStorageElement = new XElement("DataStorage");
                    dataStorageElement.SetAttributeValue("Type", config.DataStorage);

                    XElement spiAccessModeElement = new XElement("SpiAccessMode");
                    spiAccessModeElement.SetAttributeValue("Mode", config.SpiAccessMode);

                    XElement convertAllTimbresElement = new XElement("ConvertAllTimbres");
                    convertAllTimbresElement.SetAttributeValue("Enable", config.ConvertAllTimbres);

                    XElement interpolationElement = new XElement("Interpolation");
                    interpolationElement.SetAttributeValue("Sample", config.Interpolation);

                    // Eighteen children in total, added in the same order they were created above.
                    element.Add(icBodyElement);
                    element.Add(volumeElement);
                    element.Add(highClockFrequencyElement);
                    element.Add(sampleRateElement);
                    element.Add(channelElement);
                    element.Add(voiceOutputElement);
                    element.Add(pushPullGainElement);
                    element.Add(pwmCurrentElement);
                    element.Add(speakerElement);
                    element.Add(noiseFilterElement);
                    element.Add(shiftPitchElement);
                    element.Add(shiftSemitonesElement);
                    element.Add(cpuLoadingAnalysisElement);
                    element.Add(cpuLoadingChannelCountElement);
                    element.Add(dataStorageElement);
                    element.Add(spiAccessModeElement);
                    element.Add(convertAllTimbresElement);
                    element.Add(interpolationElement);
                }
            }
            return element;
        }

        private XElement ConvertDemoConfigElement(IDemoConfig demoConfig)
        {
            // Dispatches on runtime type, testing the classes in a fixed order, and the first
            // matching is test wins. An instance of a class derived from an earlier-listed type
            // would therefore be written with that earlier type's layout. A config of any unlisted
            // type falls through, and the method returns null.
            XElement element = null;
            if (demoConfig != null)
            {
                if (demoConfig is Ny5PlusDemoConfig)
                {
                    element = ConvertNy5PlusDemoConfigElement(demoConfig);
                }
                else if (demoConfig is Ny6DemoConfig)
                {
                    element = ConvertNy6DemoConfigElement(demoConfig);
                }
                else if (demoConfig is Ny7aDemoConfig)
                {
                    element = ConvertNy7aDemoConfigElement(demoConfig);
                }
                else if (demoConfig is Ny7bcDemoConfig)
                {
                    element = ConvertNy7bcDemoConfigElement(demoConfig);
                }
                else if (demoConfig is Ny8LDemoConfig)
                {
                    element = ConvertNy8LDemoConfigElement(demoConfig);
                }
                else if (demoConfig is Nx1DemoConfig)
                {
                    element = ConvertNxpDemoConfigElement(demoConfig);
                }
            }
            return element;
        }

        private XElement ConvertDemoConfigsElement(DemoConfigs demoConfigs)
        {
            // Each config becomes a child through ConvertDemoConfigElement. An unsupported config
            // type yields null, which XContainer.Add ignores, so that config is absent from the
            // file without any error.
            XElement element = null;
            if (demoConfigs != null)
            {
                element = new XElement("DemoConfigs");
                foreach (IDemoConfig demoConfig in demoConfigs)
                {
                    XElement subElement = ConvertDemoConfigElement(demoConfig);
                    element.Add(subElement);
                }

                // The selected config is recorded by Name only, after the children are added; with
                // no selection the attribute is still written, as an empty string. Two configs
                // sharing a Name cannot be told apart through this attribute. A Current of an
                // unsupported type is still named even though no matching child exists.
                if (demoConfigs.Current != null)
                {
                    element.SetAttributeValue("Current", demoConfigs.Current.Name);
                }
                else
                {
                    element.SetAttributeValue("Current", "");
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 SubpatchConfigElement
        /// </summary>
        /// <param name="subpatchConfig"></param>
        /// <returns></returns>
        private XElement ConvertSubpatchConfigElement(SubpatchConfig subpatchConfig)
        {
            // Splits the data into two children. VoiceFile holds the file name, sample rate and
            // data length. VoiceSynthesizes holds the synthesis mode and time, the optional
            // envelope file, and the VoiceSynthesize entries.
            XElement element = null;
            if (subpatchConfig != null)
            {
                element = new XElement("SubpatchConfig");
                element.SetAttributeValue("Name", subpatchConfig.Name);

                XElement voiceFileElement = new XElement("VoiceFile");
                voiceFileElement.SetAttributeValue("Name", subpatchConfig.VoiceFile);
                voiceFileElement.SetAttributeValue("SampleRate", subpatchConfig.SampleRate.ToString());
                voiceFileElement.SetAttributeValue("DataLength", subpatchConfig.DataLength.ToString());
                element.Add(voiceFileElement);

                XElement voiceSynthesizesElement = new XElement("VoiceSynthesizes");
                voiceSynthesizesElement.SetAttributeValue("Mode", subpatchConfig.SynthesizeMode);
                voiceSynthesizesElement.SetAttributeValue("Time", subpatchConfig.SynthesizeTime.ToString());

                // EnvFile is written only when it differs from the empty string. A null EnvFile
                // passes this test, but SetAttributeValue with null adds nothing, so both empty
                // and null leave the attribute out.
                if(subpatchConfig.EnvFile != string.Empty)
                {
                    voiceSynthesizesElement.SetAttributeValue("EnvFile", subpatchConfig.EnvFile);
                }
                // VoiceSynthesizes is written even when the list is empty. Each entry becomes a
                // VoiceSynthesize child with its Name and its head and tail compression
                // algorithms, in list order; the list itself must not be null, since foreach over
                // null throws.
                foreach (VoiceSynthesize voiceSynthesize in subpatchConfig.VoiceSynthesizes)
                {
                    XElement subElement = new XElement("VoiceSynthesize");
                    subElement.SetAttributeValue("Name", voiceSynthesize.Name);
                    subElement.SetAttributeValue("HeadCompressAlgorithm", voiceSynthesize.HeadCompressAlgorithm);
                    subElement.SetAttributeValue("TailCompressAlgorithm", voiceSynthesize.TailCompressAlgorithm);
                    

                    voiceSynthesizesElement.Add(subElement);
                }
                element.Add(voiceSynthesizesElement);
            }
            return element;
        }

        /// <summary>
        /// 转换 SubpatchConfigsElement
        /// </summary>
        /// <param name="subpatchConfigs"></param>
        /// <returns></returns>
        private XElement ConvertSubpatchConfigsElement(List<SubpatchConfig> subpatchConfigs)
        {
            // As in the other list converters that skip the null test, null entries drop out
            // because XContainer.Add ignores null; an empty list gives an empty SubpatchConfigs
            // element.
            XElement element = null;
            if (subpatchConfigs != null)
            {
                element = new XElement("SubpatchConfigs");
                foreach (SubpatchConfig subpatchConfig in subpatchConfigs)
                {
                    XElement subElement = ConvertSubpatchConfigElement(subpatchConfig);
                    element.Add(subElement);
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 PatchConfigElement
        /// </summary>
        /// <param name="patchConfig"></param>
        /// <returns></returns>
        private XElement ConvertPatchConfigElement(PatchConfig patchConfig)
        {
            // When SubpatchConfigs is null the inner converter returns null, Add ignores it, and
            // the PatchConfig element is written with only Number and Name.
            XElement element = null;
            if (patchConfig != null)
            {
                element = new XElement("PatchConfig");
                element.SetAttributeValue("Number", patchConfig.Number);
                element.SetAttributeValue("Name", patchConfig.Name);

                XElement subpatchConfigsElement = ConvertSubpatchConfigsElement(patchConfig.SubpatchConfigs);
                element.Add(subpatchConfigsElement);
            }
            return element;
        }

        /// <summary>
        /// 转换 PercussionsElement
        /// </summary>
        /// <param name="patchConfigs"></param>
        /// <returns></returns>
        private XElement ConvertPercussionsElement(PatchConfigs patchConfigs)
        {
            // Identical to ConvertInstrumentsElement: both emit an element named PatchConfigs,
            // with a Name attribute and one PatchConfig child per entry. In the file, the
            // percussion and instrument sets can be told apart only by that Name and by their
            // position inside IdbFileConfig.
            XElement element = null;
            if (patchConfigs != null)
            {
                element = new XElement("PatchConfigs");
                element.SetAttributeValue("Name", patchConfigs.Name);
                foreach (PatchConfig patchConfig in patchConfigs)
                {
                    XElement subElement = ConvertPatchConfigElement(patchConfig);
                    element.Add(subElement);
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 InstrumentsElement
        /// </summary>
        /// <param name="patchConfigs"></param>
        /// <returns></returns>
        private XElement ConvertInstrumentsElement(PatchConfigs patchConfigs)
        {
            // Produces the same PatchConfigs layout as the percussion converter;
            // ConvertIdbFileConfigElement adds this set before the percussion set.
            XElement element = null;
            if (patchConfigs != null)
            {
                element = new XElement("PatchConfigs");
                element.SetAttributeValue("Name", patchConfigs.Name);
                foreach (PatchConfig patchConfig in patchConfigs)
                {
                    XElement subElement = ConvertPatchConfigElement(patchConfig);
                    element.Add(subElement);
                }
            }
            return element;
        }

        /// <summary>
        /// 转换 IdbFileConfigElement
        /// </summary>
        /// <param name="idbFileConfig"></param>
        /// <returns></returns>
        private XElement ConvertIdbFileConfigElement(IdbFileConfig idbFileConfig)
        {
            // Children are added in a fixed order: Ev1Files, Ev2Files, EnvFiles, then the
            // instrument PatchConfigs and the percussion PatchConfigs. A section whose source is
            // null converts to null and is dropped by Add. So if Instruments is null, the
            // percussion PatchConfigs becomes the first PatchConfigs child.
            XElement element = null;
            if (idbFileConfig != null)
            {
                element = new XElement("IdbFileConfig");
                element.SetAttributeValue("Name", idbFileConfig.Name);

                XElement ev1sElement = ConvertEv1FilesElement(idbFileConfig.Ev1Files);
                element.Add(ev1sElement);

                XElement ev2sElement = ConvertEv2FilesElement(idbFileConfig.Ev2Files);
                element.Add(ev2sElement);

                XElement envsElement = ConvertEnvFilesElement(idbFileConfig.EnvFiles);
                element.Add(envsElement);

                XElement instrumentsElement = ConvertInstrumentsElement(idbFileConfig.Instruments);
                element.Add(instrumentsElement);


                XElement percussionsElement = ConvertPercussionsElement(idbFileConfig.Percussions);
                element.Add(percussionsElement);
            }
            return element;
        }

        /// <summary>
        /// 转换 IdbFileConfigsElement
        /// </summary>
        /// <param name="idbFileConfigs"></param>
        /// <returns></returns>
        private XElement ConvertIdbFileConfigsElement(IdbFileConfigs idbFileConfigs)
        {
            // Mirrors ConvertDemoConfigsElement: one child per entry, null results ignored by Add,
            // and a Current attribute holding the selected entry's Name or an empty string.
            XElement element = null;
            if (idbFileConfigs != null)
            {
                element = new XElement("IdbFileConfigs");
                foreach (IdbFileConfig idbFileConfig in idbFileConfigs)
                {
                    XElement subElement = ConvertIdbFileConfigElement(idbFileConfig);
                    element.Add(subElement);
                }

                if (idbFileConfigs.Current != null)
                {
                    element.SetAttributeValue("Current", idbFileConfigs.Current.Name);
                }
                else
                {
                    element.SetAttributeValue("Current", "");
                }
            }
            return element;
        }

        #endregion 子定义

        /// <summary>
        /// 写入MPR工程文件
        /// </summary>
        /// <param name="mprFile">Mpr工程文件</param>
        /// <param name="filePath">文件路径</param>
        public void Write(MprFile mprFile, string filePath)
        {
            // The null check comes first, so nothing is opened or written for a null project. The
            // else branch throws a plain System.Exception, not ArgumentNullException, so callers
            // catching by exception type must catch that base type.
            if (mprFile != null)
            {
                // The whole tree is assembled in memory before the file is opened, so an exception
                // in any converter leaves an existing file at filePath untouched.
                XElement rootElement = new XElement("MprProjectFile");

                // Top-level sections follow a fixed order: FormatVersion, ToolInformation,
                // DemoConfigs, MidiFiles, MidiPackFiles, EnvelopeFiles, InstrumentFiles,
                // IdbFileConfigs. Each is skipped when its source is null, so a project with every
                // section unset produces an empty MprProjectFile root.
                XElement formatVersionElement = ConvertFormatVersionElement(mprFile.FormatVersion);
                if (formatVersionElement != null)
                {
                    rootElement.Add(formatVersionElement);
                }

                XElement toolInformationElement = ConvertToolInformationElement(mprFile.ToolInformation);
                if (toolInformationElement != null)
                {
                    rootElement.Add(toolInformationElement);
                }

                XElement demoConfigsElement = ConvertDemoConfigsElement(mprFile.DemoConfigs);
                if (demoConfigsElement != null)
                {
                    rootElement.Add(demoConfigsElement);
                }

                //midiFile
                XElement midiFilesElement = ConvertMidiFilesElement(mprFile.MidiFiles);
                if (midiFilesElement != null)
                {
                    rootElement.Add(midiFilesElement);
                }

                //midiPackFile
                XElement midiPackFilesElement = ConvertMidiPackFilesElement(mprFile.MidiPackFiles);
                if (midiPackFilesElement != null)
                {
                    rootElement.Add(midiPackFilesElement);
                }

                // The local is named ev2sElement but holds the EnvelopeFiles section built from
                // EnvelpoeFiles. Ev1 and Ev2 data are written only inside each IdbFileConfig, not
                // at this level.
                XElement ev2sElement = ConvertEnvelopeFilesElement(mprFile.EnvelpoeFiles);
                if (ev2sElement != null)
                {
                    rootElement.Add(ev2sElement);
                }

                XElement instrumentsElement = ConvertInstrumentFilesElement(mprFile.InstrumentFiles);
                if (instrumentsElement != null)
                {
                    rootElement.Add(instrumentsElement);
                }

                XElement idbFileConfigsElement = ConvertIdbFileConfigsElement(mprFile.IdbFileConfigs);
                if (idbFileConfigsElement != null)
                {
                    rootElement.Add(idbFileConfigsElement);
                }
                // The XmlTextWriter constructor creates the file, or truncates an existing one,
                // before anything is saved. UTF8Encoding(false) suppresses the byte order mark.
                // The using block disposes the writer, closing the file even if Save throws,
                // though the truncated or partly written file then remains.
                using (XmlTextWriter xtw = new XmlTextWriter(filePath, new UTF8Encoding(false)))
                {
                    // Indented formatting puts each element on its own line; it changes only
                    // whitespace, so readers that ignore insignificant whitespace see the same
                    // content.
                    xtw.Formatting = System.Xml.Formatting.Indented;
                    // Wrapping the root in an XDocument makes Save write a complete document, with
                    // the tree built above as its single root element.
                    XDocument doc = new XDocument(rootElement);
                    doc.Save(xtw);
                }

            }
            else
            {
                throw new System.Exception("MprFile is null.");
            }
        }
    }//class
}//namespace
