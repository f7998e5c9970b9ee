/*
 * Serialises an AdsrEnvFile to an indented UTF-8 XML file without a byte-order mark, using the
 * element and attribute names that AdsrEnvFileReader looks for. Write builds the root AdsrEnvFile
 * element and appends FormatVersion, ToolInformation, WavFile, EnvNodes and ADSR in that order.
 * Each comes from a private Convert method that returns null for a null input, and then that
 * element is left out. If FormatVersion, ToolInformation or EnvNodes is left out, the reader
 * rejects the file as invalid, so those three should be non-null before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Q_Midi
{
    public class AdsrEnvFileWriter
    {
        /// <summary>
        /// Writes all four parts. A Version built from two or three parts writes -1 for each
        /// missing part.
        /// </summary>
        private XElement ConvertFormatVersionElement(Version version)
        {
            XElement element = null;

            if (version != null)
            {
                element = new XElement(XName.Get(nameof(AdsrEnvFile.FormatVersion)));
                element.SetAttributeValue(XName.Get("Major"), version.Major.ToString());
                element.SetAttributeValue(XName.Get("Minor"), version.Minor.ToString());
                element.SetAttributeValue(XName.Get("Build"), version.Build.ToString());
                element.SetAttributeValue(XName.Get("Revision"), version.Revision.ToString());
            }

            return element;
        }

        /// <summary>
        /// Version must be non-null or this throws a NullReferenceException. A null Name leaves the
        /// Name attribute out, because SetAttributeValue removes an attribute when given null.
        /// </summary>
        private XElement ConvertToolInformationElement(ToolInformation toolInformation)
        {
            XElement element = null;

            if (toolInformation != null)
            {
                element = new XElement(XName.Get(nameof(AdsrEnvFile.ToolInformation)));
                element.SetAttributeValue(XName.Get("Name"), toolInformation.Name);
                element.SetAttributeValue(XName.Get("Major"), toolInformation.Version.Major.ToString());
                element.SetAttributeValue(XName.Get("Minor"), toolInformation.Version.Minor.ToString());
                element.SetAttributeValue(XName.Get("Build"), toolInformation.Version.Build.ToString());
                element.SetAttributeValue(XName.Get("Revision"), toolInformation.Version.Revision.ToString());
            }

            return element;
        }

        /// <summary>
        /// The Loop element and the four ADSR phases all use this method. Values are written as
        /// given, with no ordering check.
        /// </summary>
        private XElement ConvertStartEndElement(string name, long start, long end)
        {
            XElement element = new XElement(XName.Get(name));

            element.SetAttributeValue(XName.Get("Start"), start);
            element.SetAttributeValue(XName.Get("End"), end);

            return element;
        }

        private XElement ConvertWavFileElement(WavFile wavFile)
        {
            XElement element = null;

            if (wavFile != null)
            {
                element = new XElement(XName.Get(nameof(AdsrEnvFile.WavFile)));

                // Only the file-name part of FilePath is stored, under the Name attribute. The
                // directory is dropped, and WavFile.Name itself is not written.
                string file = Path.GetFileName(wavFile.FilePath);

                element.SetAttributeValue(XName.Get("Name"), file);
                element.SetAttributeValue(XName.Get("BasePitch"), wavFile.BasePitch);
                element.SetAttributeValue(XName.Get("SampleRate"), wavFile.SampleRate);
                
                // Integer division halves the length back into the sample count that the reader
                // doubles. SampleDataLength 88201 would write 44100, so an odd length loses one
                // unit on a round trip.
                long count = wavFile.SampleDataLength / 2;
                element.SetAttributeValue(XName.Get("SampleCount"), count);

                if (wavFile.LoopRange != null)
                {
                    XElement loopElement = ConvertStartEndElement("Loop", wavFile.LoopRange.Start, wavFile.LoopRange.End);

                    element.Add(loopElement);
                }
            }

            return element;
        }

        private XElement ConvertEnvNodeElement(EnvNode envNode)
        {
            XElement element = null;

            if (envNode != null)
            {
                element = new XElement(XName.Get(nameof(EnvNode)));

                // Type is written as its name, such as Line or Curve, which are the two strings
                // ConvertEnvNode recognises.
                element.SetAttributeValue(XName.Get("Type"), envNode.Type);
                element.SetAttributeValue(XName.Get("Abscissa"), envNode.Abscissa);
                element.SetAttributeValue(XName.Get("Ordinate"), envNode.Ordinate);
            }

            return element;
        }

        private XElement ConvertEnvNodesElement(List<EnvNode> envNodes)
        {
            XElement element = null;

            // An empty list still writes an empty EnvNodes element, which the reader accepts. A
            // null list leaves the element out, and the reader then rejects the file. Null entries
            // are skipped.
            if (envNodes != null)
            {
                element = new XElement(XName.Get(nameof(AdsrEnvFile.EnvNodes)));

                foreach (EnvNode node in envNodes)
                {
                    XElement nodeElement = ConvertEnvNodeElement(node);

                    if (nodeElement != null)
                    {
                        element.Add(nodeElement);
                    }
                }
            }

            return element;
        }

        private XElement ConvertAdsrElement(ADSR adsr)
        {
            XElement element = null;

            if (adsr != null)
            {
                element = new XElement(XName.Get(nameof(AdsrEnvFile.ADSR)));

                // A null phase is skipped and reads back as null. A phase whose Start equals End
                // is written, but it also reads back as null because ConvertRange discards empty
                // spans.
                if (adsr.Attack != null)
                {
                    XElement attackElement = ConvertStartEndElement(nameof(ADSR.Attack), adsr.Attack.Start, adsr.Attack.End);

                    element.Add(attackElement);
                }

                if (adsr.Decay != null)
                {
                    XElement decayElement = ConvertStartEndElement(nameof(ADSR.Decay), adsr.Decay.Start, adsr.Decay.End);

                    element.Add(decayElement);
                }

                if (adsr.Sustain != null)
                {
                    XElement sustainElement = ConvertStartEndElement(nameof(ADSR.Sustain), adsr.Sustain.Start, adsr.Sustain.End);

                    element.Add(sustainElement);
                }

                if (adsr.Release != null)
                {
                    XElement releaseElement = ConvertStartEndElement(nameof(ADSR.Release), adsr.Release.Start, adsr.Release.End);

                    element.Add(releaseElement);
                }
            }

            return element;
        }

        public void Write(AdsrEnvFile adsrEnvFile, string filePath)
        {
            if (adsrEnvFile != null)
            {
                try
                {
                    XElement adsrEnvFileElement = new XElement(XName.Get(nameof(AdsrEnvFile)));

                    XElement formatVersionElement = ConvertFormatVersionElement(adsrEnvFile.FormatVersion);

                    if (formatVersionElement != null)
                    {
                        adsrEnvFileElement.Add(formatVersionElement);
                    }

                    XElement toolInformationElement = ConvertToolInformationElement(adsrEnvFile.ToolInformation);

                    if (toolInformationElement != null)
                    {
                        adsrEnvFileElement.Add(toolInformationElement);
                    }

                    XElement wavFileElement = ConvertWavFileElement(adsrEnvFile.WavFile);

                    if (wavFileElement != null)
                    {
                        adsrEnvFileElement.Add(wavFileElement);
                    }

                    XElement envNodesElement = ConvertEnvNodesElement(adsrEnvFile.EnvNodes);

                    if (envNodesElement != null)
                    {
                        adsrEnvFileElement.Add(envNodesElement);
                    }

                    XElement adsrElement = ConvertAdsrElement(adsrEnvFile.ADSR);

                    if (adsrElement != null)
                    {
                        adsrEnvFileElement.Add(adsrElement);
                    }
                    
                    // XmlTextWriter creates the file at filePath or overwrites an existing one.
                    using (XmlTextWriter writer = new XmlTextWriter(filePath, new UTF8Encoding(false)))
                    {
                        writer.Formatting = Formatting.Indented;
                        XDocument document = new XDocument(adsrEnvFileElement);
                        document.Save(writer);
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including I/O errors, is rethrown as a plain Exception that
                    // carries only the original message. Callers cannot catch it by its original
                    // type, and the inner exception is not attached.
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                // A null argument is rejected before any file is opened, so an existing file at
                // filePath is not touched.
                throw new Exception("AdsrEnvFile is null.");
            }
        }
    }
}
