/*
 * Parses an envelope XML file into an AdsrEnvFile. Read loads the document and checks that the
 * root AdsrEnvFile element and its FormatVersion, ToolInformation and EnvNodes children exist. It
 * gathers every missing element into one flag and throws a single invalid-file exception. WavFile
 * and ADSR may be absent, and then they come back null. Only after that check do the private
 * Convert methods turn each element into model objects. They share one pattern: a missing
 * attribute keeps a default value. An attribute that is present but not a valid number makes
 * Convert throw FormatException or OverflowException, and Read lets that exception pass to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Q_Midi
{
    public class AdsrEnvFileReader
    {
        /// <summary>
        /// Returns null only when the element is null. Otherwise each missing attribute counts as
        /// 0, so an element with only Major="2" gives 2.0.0.0. A negative value makes the Version
        /// constructor throw.
        /// </summary>
        private Version ConvertFormatVersion(XElement element)
        {
            Version formatVersion = null;

            if (element != null)
            {
                int major = 0;
                int minor = 0;
                int build = 0;
                int revision = 0;

                XAttribute majorAttribute = element.Attribute(XName.Get("Major"));

                if (majorAttribute != null)
                {
                    major = Convert.ToInt32(majorAttribute.Value);
                }

                XAttribute minorAttribute = element.Attribute(XName.Get("Minor"));

                if (minorAttribute != null)
                {
                    minor = Convert.ToInt32(minorAttribute.Value);
                }

                XAttribute buildAttribute = element.Attribute(XName.Get("Build"));

                if (buildAttribute != null)
                {
                    build = Convert.ToInt32(buildAttribute.Value);
                }

                XAttribute revisionAttribute = element.Attribute(XName.Get("Revision"));

                if (revisionAttribute != null)
                {
                    revision = Convert.ToInt32(revisionAttribute.Value);
                }

                formatVersion = new Version(major, minor, build, revision);
            }

            return formatVersion;
        }

        /// <summary>
        /// Works like the format version but also reads Name. A missing Name leaves the empty
        /// string that ToolInformation starts with. For a non-null element the Version is always
        /// built and defaults to 0.0.0.0.
        /// </summary>
        private ToolInformation ConvertToolInformation(XElement element)
        {
            ToolInformation toolInformation = null;

            if (element != null)
            {
                toolInformation = new ToolInformation();

                XAttribute nameAttribute = element.Attribute(XName.Get("Name"));

                if (nameAttribute != null)
                {
                    toolInformation.Name = nameAttribute.Value;
                }

                int major = 0;
                int minor = 0;
                int build = 0;
                int revision = 0;

                XAttribute majorAttribute = element.Attribute(XName.Get("Major"));

                if (majorAttribute != null)
                {
                    major = Convert.ToInt32(majorAttribute.Value);
                }

                XAttribute minorAttribute = element.Attribute(XName.Get("Minor"));

                if (minorAttribute != null)
                {
                    minor = Convert.ToInt32(minorAttribute.Value);
                }

                XAttribute buildAttribute = element.Attribute(XName.Get("Build"));

                if (buildAttribute != null)
                {
                    build = Convert.ToInt32(buildAttribute.Value);
                }

                XAttribute revisionAttribute = element.Attribute(XName.Get("Revision"));

                if (revisionAttribute != null)
                {
                    revision = Convert.ToInt32(revisionAttribute.Value);
                }

                toolInformation.Version = new Version(major, minor, build, revision);
            }

            return toolInformation;
        }

        /// <summary>
        /// Returns null when the element is absent or not named WavFile. Any attribute that is
        /// missing leaves that property as a new WavFile has it.
        /// </summary>
        private WavFile ConvertWavFile(XElement element)
        {
            WavFile wavFile = null;

            if (element != null && element.Name == XName.Get("WavFile"))
            {
                wavFile = new WavFile();

                XAttribute nameAttribute = element.Attribute(XName.Get("Name"));

                if (nameAttribute != null)
                {
                    wavFile.Name = nameAttribute.Value.ToString();
                }

                XAttribute basePitchAttribute = element.Attribute(XName.Get("BasePitch"));

                if (basePitchAttribute != null)
                {
                    wavFile.BasePitch = Convert.ToInt32(basePitchAttribute.Value);
                }

                XAttribute sampleRateAttribute = element.Attribute(XName.Get("SampleRate"));

                if (sampleRateAttribute != null)
                {
                    wavFile.SampleRate = Convert.ToInt32(sampleRateAttribute.Value);
                }

                XAttribute sampleCountAttribute = element.Attribute(XName.Get("SampleCount"));

                if (sampleCountAttribute != null)
                {
                    // The file stores a sample count, while the model keeps a length twice as
                    // large. SampleCount 44100 gives SampleDataLength 88200, and the writer halves
                    // it back.
                    wavFile.SampleDataLength = 2 * Convert.ToInt32(sampleCountAttribute.Value);
                }

                XElement loopElement = element.Element(XName.Get("Loop"));

                if (loopElement != null)
                {
                    // -1 marks an attribute as missing, so LoopRange is set only when both Start
                    // and End are present, and an explicit -1 counts as absent. Unlike
                    // ConvertRange, this code does not reorder the values, and equal values still
                    // produce a range.
                    long start = -1;
                    long end = -1;

                    XAttribute startAttribute = loopElement.Attribute(XName.Get("Start"));

                    if (startAttribute != null)
                    {
                        start = Convert.ToInt64(startAttribute.Value);
                    }

                    XAttribute endAttribute = loopElement.Attribute(XName.Get("End"));

                    if (endAttribute != null)
                    {
                        end = Convert.ToInt64(endAttribute.Value);
                    }

                    if (start != -1 && end != -1)
                    {
                        wavFile.LoopRange = new Range(start, end);
                    }
                }
            }

            return wavFile;
        }

        private EnvNode ConvertEnvNode(XElement element)
        {
            EnvNode node = null;

            // Returns null unless the element is named EnvNode.
            if (element != null && element.Name == XName.Get("EnvNode"))
            {
                node = new EnvNode();

                XAttribute typeAttribute = element.Attribute(XName.Get("Type"));

                if (typeAttribute != null)
                {
                    string type = typeAttribute.Value.ToString();

                    // Only the exact, case-sensitive strings Line and Curve are recognised. Any
                    // other text, or a missing Type attribute, leaves Type at the enum's default
                    // value.
                    if (type == "Line")
                    {
                        node.Type = EnvNodeType.Line;
                    }
                    else if (type == "Curve")
                    {
                        node.Type = EnvNodeType.Curve;
                    }
                }

                XAttribute abscissaAttribute = element.Attribute(XName.Get("Abscissa"));

                if (abscissaAttribute != null)
                {
                    node.Abscissa = Convert.ToDouble(abscissaAttribute.Value);
                }

                XAttribute ordinateAttribute = element.Attribute(XName.Get("Ordinate"));

                if (ordinateAttribute != null)
                {
                    node.Ordinate = Convert.ToDouble(ordinateAttribute.Value);
                }
            }

            return node;
        }

        /// <summary>
        /// Always returns a list, which is empty when the element is missing or has the wrong name.
        /// EnvNode children keep their document order, and child elements with any other name are
        /// ignored.
        /// </summary>
        private List<EnvNode> ConvertEnvNodes(XElement element)
        {
            List<EnvNode> nodes = new List<EnvNode>();

            if (element != null && element.Name == XName.Get("EnvNodes"))
            {
                IEnumerable<XElement> envNodeElements = element.Elements(XName.Get("EnvNode"));

                foreach (XElement envNodeElement in envNodeElements)
                {
                    EnvNode node = ConvertEnvNode(envNodeElement);

                    if (node != null)
                    {
                        nodes.Add(node);
                    }
                }
            }

            return nodes;
        }

        /// <summary>
        /// Does not check the element name, so all four ADSR phases use it, and -1 again means
        /// missing. A reversed pair is swapped, so Start 500, End 200 gives Range(200, 500). An
        /// empty span such as Start 300, End 300 gives null, as does a missing attribute.
        /// </summary>
        private Range ConvertRange(XElement element)
        {
            Range range = null;

            if (element != null)
            {
                long start = -1;
                long end = -1;

                XAttribute startAttribute = element.Attribute(XName.Get("Start"));

                if (startAttribute != null)
                {
                    start = Convert.ToInt64(startAttribute.Value);
                }

                XAttribute endAttribute = element.Attribute(XName.Get("End"));

                if (endAttribute != null)
                {
                    end = Convert.ToInt64(endAttribute.Value);
                }

                if (start != -1 && end != -1)
                {
                    long s = Math.Min(start, end);
                    long e = Math.Max(start, end);
                    
                    if (s != e)
                    {
                        range = new Range(s, e);
                    }
                }
            }

            return range;
        }

        private ADSR ConvertADSR(XElement element)
        {
            ADSR adsr = null;

            // With no ADSR element the result is null, so AdsrEnvFile.ADSR can be null after
            // reading even though a new AdsrEnvFile starts with an empty ADSR. Each phase without
            // an element stays null.
            if (element != null && element.Name == XName.Get("ADSR"))
            {
                adsr = new ADSR();

                XElement attackElement = element.Element(XName.Get("Attack"));

                if (attackElement != null)
                {
                    adsr.Attack = ConvertRange(attackElement);
                }

                XElement decayElement = element.Element(XName.Get("Decay"));

                if (decayElement != null)
                {
                    adsr.Decay = ConvertRange(decayElement);
                }
                else
                {
                    // When there is no Decay element, an element named Deacy is read in its place.
                    // If both exist, Decay is used.
                    decayElement = element.Element(XName.Get("Deacy"));

                    if(decayElement != null)
                    {
                        adsr.Decay = ConvertRange(decayElement);
                    }
                }

                XElement sustainElement = element.Element(XName.Get("Sustain"));

                if (sustainElement != null)
                {
                    adsr.Sustain = ConvertRange(sustainElement);
                }

                XElement releaseElement = element.Element(XName.Get("Release"));

                if (releaseElement != null)
                {
                    adsr.Release = ConvertRange(releaseElement);
                }
            }

            return adsr;
        }

        public AdsrEnvFile Read(string filePath)
        {
            // A missing file gives a plain Exception naming it. XDocument.Load can still throw for
            // a file it cannot read or for malformed XML.
            if (!File.Exists(filePath))
            {
                throw new Exception(Path.GetFileName(filePath) + " is not found.");
            }

            // The null-conditional lookups below carry on when the root is missing, so every
            // required element is checked before one exception is thrown.
            bool isInvalid = false;

            XDocument document = XDocument.Load(filePath);

            XElement adsrEnvFileElement = document.Element(XName.Get(nameof(AdsrEnvFile)));

            if (adsrEnvFileElement == null)
            {
                isInvalid = true;
            }

            XElement formatVersionElement = adsrEnvFileElement?.Element(XName.Get(nameof(AdsrEnvFile.FormatVersion)));

            if (formatVersionElement == null)
            {
                isInvalid = true;
            }

            XElement toolInformationElement = adsrEnvFileElement?.Element(XName.Get(nameof(AdsrEnvFile.ToolInformation)));

            if (toolInformationElement == null)
            {
                isInvalid = true;
            }

            // WavFile and ADSR are optional, and their absence does not mark the file invalid.
            XElement wavFileElement = adsrEnvFileElement?.Element(XName.Get(nameof(AdsrEnvFile.WavFile)));

            XElement envNodesElement = adsrEnvFileElement?.Element(XName.Get(nameof(AdsrEnvFile.EnvNodes)));

            if (envNodesElement == null)
            {
                isInvalid = true;
            }

            XElement adsrElement = adsrEnvFileElement?.Element(XName.Get(nameof(AdsrEnvFile.ADSR)));

            if (isInvalid)
            {
                throw new Exception(Path.GetFileName(filePath) + " is invalid file.");
            }

            // Name is the file name with its extension, taken from the path and not from the XML.
            AdsrEnvFile adsrEnvFile = new AdsrEnvFile()
            {
                FilePath = filePath,
                Name = Path.GetFileName(filePath),
                FormatVersion = ConvertFormatVersion(formatVersionElement),
                ToolInformation = ConvertToolInformation(toolInformationElement),
                WavFile = ConvertWavFile(wavFileElement),
                EnvNodes = ConvertEnvNodes(envNodesElement),
                ADSR = ConvertADSR(adsrElement)
            };

            return adsrEnvFile;
        }
    }
}
