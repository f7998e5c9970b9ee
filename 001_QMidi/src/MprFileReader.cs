/*
 * Reads an XML project file into an MprFile object graph. Read checks that the file exists, loads
 * it, requires a MprProjectFile root with FormatVersion, ToolInformation, DemoConfigs and
 * MidiFiles children, and then passes each top-level section to a private converter. Converters
 * call lower-level converters down to single attributes. A missing element or attribute mostly
 * falls back to a fixed default or null, while text that will not parse throws out of Read through
 * the Convert calls. The class has no fields: each converter works only on the XElement it is
 * given, so they share no state and need no call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml.Linq;

namespace Q_Midi
{
    /// <summary>
    /// Project file reader
    /// </summary>
    public class MprFileReader
    {
        #region functions

        // Format version
        private Version ConvertFormatVersion(XElement element)
        {
            // Returns null for a null element. Otherwise it builds a four-part version, reading
            // each part from its own attribute. Read throws before conversion when FormatVersion
            // is missing, so from Read this always gets an element. Example: Major="2" Minor="1"
            // with no Build or Revision gives 2.1.0.0.
            Version rtn = null;
            if (element != null)
            {
                // Missing parts count as zero, so an absent attribute and an explicit "0" read the
                // same.
                int major = 0;
                int minor = 0;
                int build = 0;
                int revision = 0;

                // Major
                XAttribute majorAttribute = element.Attribute("Major");
                if (majorAttribute != null)
                {
                    // Convert.ToInt32 throws FormatException on text such as "1a" and
                    // OverflowException outside the Int32 range. Nothing here catches either one,
                    // so a bad attribute aborts the whole Read.
                    major = Convert.ToInt32(majorAttribute.Value);
                }

                // Minor
                XAttribute minorAttribute = element.Attribute("Minor");
                if (minorAttribute != null)
                {
                    minor = Convert.ToInt32(minorAttribute.Value);
                }

                // Build
                XAttribute buildAttribute = element.Attribute("Build");
                if (buildAttribute != null)
                {
                    build = Convert.ToInt32(buildAttribute.Value);
                }

                // Revision
                XAttribute revisionAttribute = element.Attribute("Revision");
                if (revisionAttribute != null)
                {
                    revision = Convert.ToInt32(revisionAttribute.Value);
                }

                // System.Version throws ArgumentOutOfRangeException for a negative component, so
                // Major="-1" parses here but still fails the read at this constructor.
                rtn = new Version(major, minor, build, revision);
            }

            return rtn;
        }

        // Tool information
        private ToolInformation ConvertToolInformation(XElement element)
        {
            ToolInformation rtn = null;
            if (element != null)
            {
                rtn = new ToolInformation();

                // Tool name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    // Keeps the raw attribute text, including an empty string when the file has
                    // Name="".
                    rtn.Name = nameAttribute.Value;
                }

                // Tool version
                int major = 0;
                int minor = 0;
                int build = 0;
                int revision = 0;

                // Major
                XAttribute majorAttribute = element.Attribute("Major");
                if (majorAttribute != null)
                {
                    major = Convert.ToInt32(majorAttribute.Value);
                }

                // Minor
                XAttribute minorAttribute = element.Attribute("Minor");
                if (minorAttribute != null)
                {
                    minor = Convert.ToInt32(minorAttribute.Value);
                }

                // Build
                XAttribute buildAttribute = element.Attribute("Build");
                if (buildAttribute != null)
                {
                    build = Convert.ToInt32(buildAttribute.Value);
                }

                // Revision
                XAttribute revisionAttribute = element.Attribute("Revision");
                if (revisionAttribute != null)
                {
                    revision = Convert.ToInt32(revisionAttribute.Value);
                }

                // The Version is assigned only after all four parts parse. A failure on any part
                // throws out of the method before the object is returned.
                rtn.Version = new Version(major, minor, build, revision);
            }

            return rtn;
        }

        // IC body
        private string ConvertIcBody(XElement element)
        {
            // Returns this literal when the element is null, has another name, or has no Value
            // attribute. ConvertNxpDemoConfig calls this only when an IcBody element exists, so
            // the literal reaches a config only when IcBody lacks Value.
            string rtn = "NX1OTP";

            // The comparison converts the string to a namespace-less XName. An IcBody element
            // inside an XML namespace does not match and yields the default.
            if ((element != null) && (element.Name == "IcBody"))
            {
                XAttribute attribute = element.Attribute("Value");
                if (attribute != null)
                {
                    rtn = attribute.Value;
                }
            }

            return rtn;
        }

        // ProjectType
        private string ConvertProjectType(XElement element)
        {
            // The same pattern serves ProjectType, PwmCurrent, DataStorage, SpiAccessMode and
            // VoiceOutput: check the element name, read one attribute as raw text, and return an
            // empty string when either is missing. No value is checked against a list.
            string rtn = string.Empty;

            if ((element != null) && (element.Name == "ProjectType"))
            {
                XAttribute attribute = element.Attribute("Type");
                if (attribute != null)
                {
                    rtn = attribute.Value;
                }
            }

            return rtn;
        }

        // ToneSubpatchMaximum
        private double ConvertToneSubpatchMaximum(XElement element)
        {
            double rtn = 4;

            if ((element != null) && (element.Name == "ToneSubpatchMaximum"))
            {
                XAttribute attribute = element.Attribute("Value");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // DynamicAllocation
        private bool ConvertDynamicAllocation(XElement element)
        {
            // This flag defaults to true, unlike the other Enable flags here, which default to
            // false. Every caller checks first that DynamicAllocation exists, so true is returned
            // only when that element has no Enable attribute.
            bool rtn = true;

            if ((element != null) && (element.Name == "DynamicAllocation"))
            {
                XAttribute attribute = element.Attribute("Enable");
                if (attribute != null)
                {
                    // Convert.ToBoolean accepts "True" or "False" in any letter case, with
                    // surrounding whitespace trimmed. Text such as "1" or "yes" throws
                    // FormatException.
                    rtn = Convert.ToBoolean(attribute.Value);
                }
            }

            return rtn;
        }

        // PwmCurrent
        private string ConvertPwmCurrent(XElement element)
        {
            string rtn = string.Empty;

            if ((element != null) && (element.Name == "PwmCurrent"))
            {
                XAttribute attribute = element.Attribute("Type");
                if (attribute != null)
                {
                    rtn = attribute.Value;
                }
            }

            return rtn;
        }

        // SpeakerImpedance
        private int ConvertSpeakerImpedance(XElement element)
        {
            // The element is named Speaker and the value comes from its Impedance attribute. The
            // default 8 is used only when the element exists without that attribute, because
            // ConvertNxpDemoConfig guards the call.
            int rtn = 8;

            if ((element != null) && (element.Name == "Speaker"))
            {
                XAttribute attribute = element.Attribute("Impedance");
                if (attribute != null)
                {
                    rtn = Convert.ToInt32(attribute.Value);
                }
            }

            return rtn;
        }

        // DataStorage
        private string ConvertDataStorage(XElement element)
        {
            // Returns the Type attribute as raw text, or an empty string. It is called only from
            // the NX1 converter.
            string rtn = string.Empty;

            if ((element != null) && (element.Name == "DataStorage"))
            {
                XAttribute attribute = element.Attribute("Type");
                if (attribute != null)
                {
                    rtn = attribute.Value;
                }
            }

            return rtn;
        }

        // SpiAccessMode
        private string ConvertSpiAccessMode(XElement element)
        {
            // The value comes from the Mode attribute, not from Type as in the other string
            // settings.
            string rtn = string.Empty;

            if ((element != null) && (element.Name == "SpiAccessMode"))
            {
                XAttribute attribute = element.Attribute("Mode");
                if (attribute != null)
                {
                    rtn = attribute.Value;
                }
            }

            return rtn;
        }

        // ConvertAllTimbres
        private bool ConvertConvertAllTimbres(XElement element)
        {
            // The method name repeats "Convert" because the element itself is named
            // ConvertAllTimbres. The result defaults to false.
            bool rtn = false;

            if ((element != null) && (element.Name == "ConvertAllTimbres"))
            {
                XAttribute attribute = element.Attribute("Enable");
                if (attribute != null)
                {
                    rtn = Convert.ToBoolean(attribute.Value);
                }
            }

            return rtn;
        }

        // Interpolation
        private int ConvertInterpolation(XElement element)
        {
            // The integer comes from the Sample attribute of the Interpolation element and
            // defaults to 0.
            int rtn = 0;

            if ((element != null) && (element.Name == "Interpolation"))
            {
                XAttribute attribute = element.Attribute("Sample");
                if (attribute != null)
                {
                    rtn = Convert.ToInt32(attribute.Value);
                }
            }

            return rtn;
        }

        // PushPullGain
        private double ConvertPushPullGain(XElement element)
        {
            // Parsed as a double, so fractional gains such as "1.5" are kept. It is used by the
            // NY7B/C and NX1 converters.
            double rtn = 0;

            if ((element != null) && (element.Name == "PushPullGain"))
            {
                XAttribute attribute = element.Attribute("Value");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // VoiceOutput
        private string ConvertVoiceOutput(XElement element)
        {
            string rtn = string.Empty;

            if ((element != null) && (element.Name == "VoiceOutput"))
            {
                XAttribute attribute = element.Attribute("Type");
                if (attribute != null)
                {
                    rtn = attribute.Value;
                }
            }

            return rtn;
        }

        // Volume
        private int ConvertVolume(XElement element)
        {
            // The NY5, NY6, NY7A, NY7B/C and NX1 converters call this without a null check. A
            // missing Volume element therefore sets Volume to 0 instead of leaving the config's
            // initial value.
            int rtn = 0;

            if ((element != null) && (element.Name == "Volume"))
            {
                XAttribute attribute = element.Attribute("Value");
                if (attribute != null)
                {
                    rtn = Convert.ToInt32(attribute.Value);
                }
            }

            return rtn;
        }

        // ShiftPitch
        private bool ConvertEnableShiftPitch(XElement element)
        {
            bool rtn = false;

            if ((element != null) && (element.Name == "ShiftPitch"))
            {
                XAttribute attribute = element.Attribute("Enable");
                if (attribute != null)
                {
                    rtn = Convert.ToBoolean(attribute.Value);
                }
            }

            return rtn;
        }

        // ShiftSemitones
        private int ConvertShiftSemitones(XElement element)
        {
            // Int32 parsing accepts a leading minus, so ShiftSemitones can be negative, e.g.
            // Value="-3".
            int rtn = 0;

            if ((element != null) && (element.Name == "ShiftSemitones"))
            {
                XAttribute attribute = element.Attribute("Value");
                if (attribute != null)
                {
                    rtn = Convert.ToInt32(attribute.Value);
                }
            }

            return rtn;
        }

        // CpuLoadingAnalysis Enable
        private bool ConvertEnableCpuLoadingAnalysis(XElement element)
        {
            // The NX1 converter calls this unconditionally, so a file with no CpuLoadingAnalysis
            // element sets the flag to false.
            bool rtn = false;

            if ((element != null) && (element.Name == "CpuLoadingAnalysis"))
            {
                XAttribute attribute = element.Attribute("Enable");
                if (attribute != null)
                {
                    rtn = Convert.ToBoolean(attribute.Value);
                }
            }

            return rtn;
        }

        // SystemClock
        private double ConvertSystemClock(XElement element)
        {
            // The default is 4e6, i.e. 4,000,000, read from the Hz attribute. Every caller passes
            // the element unchecked, so a config with no SystemClock element gets 4e6.
            double rtn = 4e6;

            if ((element != null) && (element.Name == "SystemClock"))
            {
                XAttribute attribute = element.Attribute("Hz");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // TimeBase
        private double ConvertTimeBase(XElement element)
        {
            // The default 0.256 is read from the Ms attribute. Callers assign it unconditionally,
            // so a missing TimeBase element yields 0.256.
            double rtn = 0.256;

            if ((element != null) && (element.Name == "TimeBase"))
            {
                XAttribute attribute = element.Attribute("Ms");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // NoiseFilter
        private bool ConvertNoiseFilter(XElement element)
        {
            // The NY5, NY6, NY7A and NY7B/C converters call this without a null check, so a
            // missing element forces false. The NX1 converter guards the call.
            bool rtn = false;

            if ((element != null) && (element.Name == "NoiseFilter"))
            {
                XAttribute attribute = element.Attribute("Enable");
                if (attribute != null)
                {
                    rtn = Convert.ToBoolean(attribute.Value);
                }
            }

            return rtn;
        }

        // LinearVelocity
        private bool ConvertLinearVelocity(XElement element)
        {
            // Called unconditionally by the NY5, NY6, NY7A and NY7B/C converters, so a missing
            // LinearVelocity element yields false.
            bool rtn = false;

            if ((element != null) && (element.Name == "LinearVelocity"))
            {
                XAttribute attribute = element.Attribute("Enable");
                if (attribute != null)
                {
                    rtn = Convert.ToBoolean(attribute.Value);
                }
            }

            return rtn;
        }

        // TimeInterval
        private double ConvertTimeInterval(XElement element)
        {
            // The default 5.120 comes from the Ms attribute. Callers assign it without a null
            // check, so it applies whenever TimeInterval is missing.
            double rtn = 5.120;

            if ((element != null) && (element.Name == "TimeInterval"))
            {
                XAttribute attribute = element.Attribute("Ms");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // Decay Time
        private double ConvertDecayTime(XElement element)
        {
            // The default 50 comes from the Ms attribute. Like TimeBase and TimeInterval, callers
            // always assign the result.
            double rtn = 50;

            if ((element != null) && (element.Name == "DecayTime"))
            {
                XAttribute attribute = element.Attribute("Ms");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // CrossFade
        private bool ConvertCrossFade(XElement element)
        {
            // Only the NY7A and NY7B/C converters read this, both without a null check, so a
            // missing CrossFade element gives false.
            bool rtn = false;

            if ((element != null) && (element.Name == "CrossFade"))
            {
                XAttribute attribute = element.Attribute("Enable");
                if (attribute != null)
                {
                    rtn = Convert.ToBoolean(attribute.Value);
                }
            }

            return rtn;
        }

        // ChannelCount
        private int ConvertChannelCount(XElement element)
        {
            // The element is named Channel and the integer comes from its Count attribute. Inside
            // a MidiFile, Channel elements are handled separately by ConvertMidiFile, so the two
            // uses do not meet.
            int rtn = 0;

            if ((element != null) && (element.Name == "Channel"))
            {
                XAttribute attribute = element.Attribute("Count");
                if (attribute != null)
                {
                    rtn = Convert.ToInt32(attribute.Value);
                }
            }

            return rtn;
        }

        // CpuLoadingChannelCount
        private int ConvertCpuLoadingChannelCount(XElement element)
        {
            // Reads Count like ConvertChannelCount, but from a differently named element, and
            // defaults to 0.
            int rtn = 0;

            if ((element != null) && (element.Name == "CpuLoadingChannelCount"))
            {
                XAttribute attribute = element.Attribute("Count");
                if (attribute != null)
                {
                    rtn = Convert.ToInt32(attribute.Value);
                }
            }

            return rtn;
        }

        // HighClockFrequency
        private double ConvertHighClockFrequency(XElement element)
        {
            // The default 0 is returned when the element exists without Value. The NX1 converter
            // guards the call, so a missing element leaves the config's own value.
            double rtn = 0;

            if ((element != null) && (element.Name == "HighClockFrequency"))
            {
                XAttribute attribute = element.Attribute("Value");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // SampleRate
        private double ConvertSampleRate(XElement element)
        {
            // Parsed as a double with a default of 0. This is separate from the integer SampleRate
            // attribute that ConvertWavFile reads.
            double rtn = 0;

            if ((element != null) && (element.Name == "SampleRate"))
            {
                XAttribute attribute = element.Attribute("Value");
                if (attribute != null)
                {
                    rtn = Convert.ToDouble(attribute.Value);
                }
            }

            return rtn;
        }

        // NY5/NY5+ demo config
        private Ny5PlusDemoConfig ConvertNy5PlusDemoConfig(XElement element)
        {
            // Handles both the Ny5dDemoConfig and Ny5PlusDemoConfig element names. Settings behind
            // a null check keep the new object's initial value when their element is absent.
            // Volume, SystemClock, NoiseFilter, LinearVelocity, TimeInterval, TimeBase and
            // DecayTime are always overwritten, using the converter default when missing.
            Ny5PlusDemoConfig rtn = null;
            if (element != null)
            {
                rtn = new Ny5PlusDemoConfig();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    // The Name is later matched against DemoConfigs' Current attribute, so a
                    // config without Name can be selected only if its initial Name happens to
                    // equal that text.
                    rtn.Name = nameAttribute.Value;
                }

                // ProjectType element
                XElement projectTypeElement = element.Element("ProjectType");
                if (projectTypeElement != null)
                {
                    rtn.ProjectType = ConvertProjectType(projectTypeElement);
                }

                // ToneSubpatchMaximum element
                XElement toneSubpatchMaximumElement = element.Element("ToneSubpatchMaximum");
                if (toneSubpatchMaximumElement != null)
                {
                    // The cast truncates toward zero: 4.9 becomes 4 and -2.5 becomes -2.
                    rtn.ToneSubpatchMaximum = (int)ConvertToneSubpatchMaximum(toneSubpatchMaximumElement);
                }

                // DynamicAllocation element
                XElement dynamicAllocationElement = element.Element("DynamicAllocation");
                if (dynamicAllocationElement != null)
                {
                    rtn.DynamicAllocation = ConvertDynamicAllocation(dynamicAllocationElement);
                }

                // Volume element
                XElement volumeElement = element.Element("Volume");
                // No null check here: an absent Volume element sets Volume to 0.
                rtn.Volume = ConvertVolume(volumeElement);

                //SystemClock element
                XElement systemClockElement = element.Element("SystemClock");
                // An absent SystemClock element sets 4e6 through the converter default.
                rtn.SystemClock = ConvertSystemClock(systemClockElement);

                // VoiceOutput element
                XElement voiceOutputElement = element.Element("VoiceOutput");
                if (voiceOutputElement != null)
                {
                    rtn.VoiceOutput = ConvertVoiceOutput(voiceOutputElement);
                }

                // PwmCurrent element
                XElement pwmCurrentElement = element.Element("PwmCurrent");
                if (pwmCurrentElement != null)
                {
                    rtn.PwmCurrent = ConvertPwmCurrent(pwmCurrentElement);
                }

                // NoiseFilter element
                XElement noiseFilterElement = element.Element("NoiseFilter");
                rtn.NoiseFilter = ConvertNoiseFilter(noiseFilterElement);

                // ShiftPitch element
                XElement shiftPitchElement = element.Element("ShiftPitch");
                if (shiftPitchElement != null)
                {
                    // The ShiftPitch element feeds the EnableShiftPitch property.
                    rtn.EnableShiftPitch = ConvertEnableShiftPitch(shiftPitchElement);
                }

                // ShiftSemitones element
                XElement shiftSemitonesElement = element.Element("ShiftSemitones");
                if (shiftSemitonesElement != null)
                {
                    // The ShiftSemitones element feeds the singular ShiftSemitone property.
                    rtn.ShiftSemitone = ConvertShiftSemitones(shiftSemitonesElement);
                }

                // LinearVelocity element
                XElement linearVelocityElement = element.Element("LinearVelocity");
                rtn.LinearVelocity = ConvertLinearVelocity(linearVelocityElement);

                // TimeInterval element
                XElement timeIntervalElement = element.Element("TimeInterval");
                rtn.TimeInterval = ConvertTimeInterval(timeIntervalElement);

                // TimeBase element
                XElement timeBaseElement = element.Element("TimeBase");
                rtn.TimeBase = ConvertTimeBase(timeBaseElement);

                // DecayTime element
                XElement decayTimeElement = element.Element("DecayTime");
                rtn.DecayTime = ConvertDecayTime(decayTimeElement);
            }

            return rtn;
        }

        // NY6 type demo config
        private Ny6DemoConfig ConvertNy6DemoConfig(XElement element)
        {
            // Follows the same two assignment styles as the NY5 converter. It reads no
            // ProjectType, ToneSubpatchMaximum, ShiftPitch or ShiftSemitones elements, so those
            // children are ignored if present.
            Ny6DemoConfig rtn = null;
            if (element != null)
            {
                rtn = new Ny6DemoConfig();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // DynamicAllocation element
                XElement dynamicAllocationElement = element.Element("DynamicAllocation");
                if (dynamicAllocationElement != null)
                {
                    rtn.DynamicAllocation = ConvertDynamicAllocation(dynamicAllocationElement);
                }

                // PwmCurrent element
                XElement pwmCurrentElement = element.Element("PwmCurrent");
                if (pwmCurrentElement != null)
                {
                    rtn.PwmCurrent = ConvertPwmCurrent(pwmCurrentElement);
                }

                // VoiceOutput element
                XElement voiceOutputElement = element.Element("VoiceOutput");
                if (voiceOutputElement != null)
                {
                    rtn.VoiceOutput = ConvertVoiceOutput(voiceOutputElement);
                }

                // Volume element
                XElement volumeElement = element.Element("Volume");
                rtn.Volume = ConvertVolume(volumeElement);

                // Clock element
                XElement clockElement = element.Element("SystemClock");
                // The variable is named clockElement, but the element read is SystemClock, the
                // same as in the other converters.
                rtn.SystemClock = ConvertSystemClock(clockElement);

                // NoiseFilter element
                XElement noiseFilterElement = element.Element("NoiseFilter");
                rtn.NoiseFilter = ConvertNoiseFilter(noiseFilterElement);

                // LinearVelocity element
                XElement linearVelocityElement = element.Element("LinearVelocity");
                rtn.LinearVelocity = ConvertLinearVelocity(linearVelocityElement);

                // TimeInterval element
                XElement timeIntervalElement = element.Element("TimeInterval");
                rtn.TimeInterval = ConvertTimeInterval(timeIntervalElement);

                // TimeBase element
                XElement timeBaseElement = element.Element("TimeBase");
                rtn.TimeBase = ConvertTimeBase(timeBaseElement);

                // DecayTime element
                XElement decayTimeElement = element.Element("DecayTime");
                rtn.DecayTime = ConvertDecayTime(decayTimeElement);
            }

            return rtn;
        }

        // NY7A type demo config
        private Ny7aDemoConfig ConvertNy7aDemoConfig(XElement element)
        {
            // Same layout as the NY6 converter plus CrossFade. Guarded settings keep the object's
            // initial values, and unguarded ones fall back to converter defaults.
            Ny7aDemoConfig rtn = null;
            if (element != null)
            {
                rtn = new Ny7aDemoConfig();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // DynamicAllocation element
                XElement dynamicAllocationElement = element.Element("DynamicAllocation");
                if (dynamicAllocationElement != null)
                {
                    rtn.DynamicAllocation = ConvertDynamicAllocation(dynamicAllocationElement);
                }

                // PwmCurrent element
                XElement pwmCurrentElement = element.Element("PwmCurrent");
                if (pwmCurrentElement != null)
                {
                    rtn.PwmCurrent = ConvertPwmCurrent(pwmCurrentElement);
                }

                // VoiceOutput element
                XElement voiceOutputElement = element.Element("VoiceOutput");
                if (voiceOutputElement != null)
                {
                    rtn.VoiceOutput = ConvertVoiceOutput(voiceOutputElement);
                }

                // Volume element
                XElement volumeElement = element.Element("Volume");
                rtn.Volume = ConvertVolume(volumeElement);

                // Clock element
                XElement clockElement = element.Element("SystemClock");
                rtn.SystemClock = ConvertSystemClock(clockElement);

                // NoiseFilter element
                XElement noiseFilterElement = element.Element("NoiseFilter");
                rtn.NoiseFilter = ConvertNoiseFilter(noiseFilterElement);

                // CrossFade element
                XElement crossFadeElement = element.Element("CrossFade");
                // Always assigned, so a missing CrossFade element gives false.
                rtn.CrossFade = ConvertCrossFade(crossFadeElement);

                // LinearVelocity element
                XElement linearVelocityElement = element.Element("LinearVelocity");
                rtn.LinearVelocity = ConvertLinearVelocity(linearVelocityElement);

                // TimeInterval element
                XElement timeIntervalElement = element.Element("TimeInterval");
                rtn.TimeInterval = ConvertTimeInterval(timeIntervalElement);

                // TimeBase element
                XElement timeBaseElement = element.Element("TimeBase");
                rtn.TimeBase = ConvertTimeBase(timeBaseElement);

                // DecayTime element
                XElement decayTimeElement = element.Element("DecayTime");
                rtn.DecayTime = ConvertDecayTime(decayTimeElement);
            }

            return rtn;
        }

        // NY7B/C type demo config
        private Ny7bcDemoConfig ConvertNy7bcDemoConfig(XElement element)
        {
            // Reads PushPullGain where the NY6 and NY7A converters read PwmCurrent. A PwmCurrent
            // child here is ignored. The other settings match the NY7A converter.
            Ny7bcDemoConfig rtn = null;
            if (element != null)
            {
                rtn = new Ny7bcDemoConfig();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // DynamicAllocation element
                XElement dynamicAllocationElement = element.Element("DynamicAllocation");
                if (dynamicAllocationElement != null)
                {
                    rtn.DynamicAllocation = ConvertDynamicAllocation(dynamicAllocationElement);
                }

                // PushPullGain element
                XElement pushPullGainElement = element.Element("PushPullGain");
                if (pushPullGainElement != null)
                {
                    // Guarded, so without a PushPullGain element the property keeps its initial
                    // value, not the converter's 0.
                    rtn.PushPullGain = ConvertPushPullGain(pushPullGainElement);
                }

                // VoiceOutput element
                XElement voiceOutputElement = element.Element("VoiceOutput");
                if (voiceOutputElement != null)
                {
                    rtn.VoiceOutput = ConvertVoiceOutput(voiceOutputElement);
                }

                // Volume element
                XElement volumeElement = element.Element("Volume");
                rtn.Volume = ConvertVolume(volumeElement);

                // Clock element
                XElement clockElement = element.Element("SystemClock");
                rtn.SystemClock = ConvertSystemClock(clockElement);

                // NoiseFilter element
                XElement noiseFilterElement = element.Element("NoiseFilter");
                rtn.NoiseFilter = ConvertNoiseFilter(noiseFilterElement);

                // CrossFade element
                XElement crossFadeElement = element.Element("CrossFade");
                rtn.CrossFade = ConvertCrossFade(crossFadeElement);

                // LinearVelocity element
                XElement linearVelocityElement = element.Element("LinearVelocity");
                rtn.LinearVelocity = ConvertLinearVelocity(linearVelocityElement);

                // TimeInterval element
                XElement timeIntervalElement = element.Element("TimeInterval");
                rtn.TimeInterval = ConvertTimeInterval(timeIntervalElement);

                // TimeBase element
                XElement timeBaseElement = element.Element("TimeBase");
                rtn.TimeBase = ConvertTimeBase(timeBaseElement);

                // DecayTime element
                XElement decayTimeElement = element.Element("DecayTime");
                rtn.DecayTime = ConvertDecayTime(decayTimeElement);
            }

            return rtn;
        }

        // NY8-L type demo config
        private Ny8LDemoConfig ConvertNy8LDemoConfig(XElement element)
        {
            // Reads only attributes of the element itself and no child elements. Each absent
            // attribute leaves the matching property at the new object's value.
            Ny8LDemoConfig rtn = null;
            if (element != null)
            {
                rtn = new Ny8LDemoConfig();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // Oscillator
                XAttribute oscillatorAttribute = element.Attribute("Oscillator");
                if (oscillatorAttribute != null)
                {
                    // Oscillator is parsed as a double with the current culture, while Tone1 and
                    // Tone2 below are parsed as integers.
                    rtn.Oscillator = Convert.ToDouble(oscillatorAttribute.Value.ToString());
                }

                // Tone1
                XAttribute tone1Attribute = element.Attribute("Tone1");
                if (tone1Attribute != null)
                {
                    // "12.0" throws FormatException here, because Int32 parsing accepts no decimal
                    // point.
                    rtn.Tone1 = Convert.ToInt32(tone1Attribute.Value.ToString());
                }

                // Tone2
                XAttribute tone2Attribute = element.Attribute("Tone2");
                if (tone2Attribute != null)
                {
                    rtn.Tone2 = Convert.ToInt32(tone2Attribute.Value.ToString());
                }
            }

            return rtn;
        }

        // NXP type demo config
        private Nx1DemoConfig ConvertNxpDemoConfig(XElement element)
        {
            // Produces an Nx1DemoConfig and is dispatched from the Nx1DemoConfig element name.
            // Unlike the other demo converters it guards NoiseFilter. Only Volume and
            // CpuLoadingAnalysis are assigned unconditionally, so only these two are forced to the
            // converter defaults 0 and false when missing.
            Nx1DemoConfig rtn = null;
            if (element != null)
            {
                rtn = new Nx1DemoConfig();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // IcBody element
                XElement icBodyElement = element.Element("IcBody");
                if (icBodyElement != null)
                {
                    // Reached only when IcBody exists, so the "NX1OTP" default applies only to an
                    // IcBody element that has no Value attribute.
                    rtn.IcBody = ConvertIcBody(icBodyElement);
                }

                // ChannelCount element
                XElement channelCountElement = element.Element("Channel");
                if (channelCountElement != null)
                {
                    // The child element is named Channel, and ConvertChannelCount reads its Count
                    // attribute.
                    rtn.ChannelCount = ConvertChannelCount(channelCountElement);
                }

                // PushPullGain element
                XElement pushPullGainElement = element.Element("PushPullGain");
                if (pushPullGainElement != null)
                {
                    rtn.PushPullGain = ConvertPushPullGain(pushPullGainElement);
                }

                // PwmCurrent element
                XElement pwmCurrentElement = element.Element("PwmCurrent");
                if (pwmCurrentElement != null)
                {
                    rtn.PwmCurrent = ConvertPwmCurrent(pwmCurrentElement);
                }

                // Speaker element
                XElement speakerElement = element.Element("Speaker");
                if (speakerElement != null)
                {
                    rtn.SpeakerImpedance = ConvertSpeakerImpedance(speakerElement);
                }

                // VoiceOutput element
                XElement voiceOutputElement = element.Element("VoiceOutput");
                if (voiceOutputElement != null)
                {
                    rtn.VoiceOutput = ConvertVoiceOutput(voiceOutputElement);
                }

                // Volume element
                XElement volumeElement = element.Element("Volume");
                // Unguarded: a missing Volume element sets 0.
                rtn.Volume = ConvertVolume(volumeElement);

                // HighClockFrequency element
                XElement highClockFrequencyElement = element.Element("HighClockFrequency");
                if (highClockFrequencyElement != null)
                {
                    rtn.HighClockFrequency = ConvertHighClockFrequency(highClockFrequencyElement);
                }

                // SampleRate element
                XElement sampleRateElement = element.Element("SampleRate");
                if (sampleRateElement != null)
                {
                    rtn.SampleRate = ConvertSampleRate(sampleRateElement);
                }

                // NoiseFilter element
                XElement noiseFilterElement = element.Element("NoiseFilter");
                if (noiseFilterElement != null)
                {
                    // Guarded here, so a missing NoiseFilter element keeps the config's initial
                    // value, unlike in the NY5, NY6 and NY7 converters.
                    rtn.NoiseFilter = ConvertNoiseFilter(noiseFilterElement);
                }

                // ShiftPitch element
                XElement shiftPitchElement = element.Element("ShiftPitch");
                if (shiftPitchElement != null)
                {
                    rtn.EnableShiftPitch = ConvertEnableShiftPitch(shiftPitchElement);
                }

                // ShiftSemitones element
                XElement shiftSemitonesElement = element.Element("ShiftSemitones");
                if (shiftSemitonesElement != null)
                {
                    rtn.ShiftSemitone = ConvertShiftSemitones(shiftSemitonesElement);
                }

                // CpuLoadAnalysisElement element
                XElement cpuLoadAnalysisElement = element.Element("CpuLoadingAnalysis");
                // Unguarded: a missing CpuLoadingAnalysis element sets the flag to false.
                rtn.EnableCpuLoadingAnalysis = ConvertEnableCpuLoadingAnalysis(cpuLoadAnalysisElement);

                // CpuLoadingChannelCount element
                XElement cpuLoadingChannelCountElement = element.Element("CpuLoadingChannelCount");
                if (cpuLoadingChannelCountElement != null)
                {
                    rtn.CpuLoadingChannelCount = ConvertCpuLoadingChannelCount(cpuLoadingChannelCountElement);
                }

                // DataStorage element
                XElement dataStorageElement = element.Element("DataStorage");
                if (dataStorageElement != null)
                {
                    rtn.DataStorage = ConvertDataStorage(dataStorageElement);
                }

                // SpiAccessMode element
                XElement spiAccessModeElement = element.Element("SpiAccessMode");
                if (spiAccessModeElement != null)
                {
                    rtn.SpiAccessMode = ConvertSpiAccessMode(spiAccessModeElement);
                }

                // ConvertAllTimbres element
                XElement convertAllTimbresElement = element.Element("ConvertAllTimbres");
                if (convertAllTimbresElement != null)
                {
                    rtn.ConvertAllTimbres = ConvertConvertAllTimbres(convertAllTimbresElement);
                }

                // Interpolation element
                XElement interpolationElement = element.Element("Interpolation");
                if (interpolationElement != null)
                {
                    // Interpolation is the last setting read, and conversion order does not matter
                    // because each setting reads its own element.
                    rtn.Interpolation = ConvertInterpolation(interpolationElement);
                }
            }

            return rtn;
        }

        // Demo config
        private IDemoConfig ConvertDemoConfig(XElement element)
        {
            // Picks a converter by the exact element name and returns null for any other name.
            // ConvertDemoConfigs uses this null to skip descendants that are settings rather than
            // configs.
            IDemoConfig rtn = null;
            if (element != null)
            {
                // NY5/NY5+ type
                if ((element.Name == "Ny5dDemoConfig") || (element.Name == "Ny5PlusDemoConfig"))
                {
                    // Both names map to the same converter, so Ny5dDemoConfig and
                    // Ny5PlusDemoConfig entries produce the same object type.
                    rtn = ConvertNy5PlusDemoConfig(element);
                }
                // NY6 type
                else if (element.Name == "Ny6DemoConfig")
                {
                    rtn = ConvertNy6DemoConfig(element);
                }
                // NY7A type
                else if (element.Name == "Ny7aDemoConfig")
                {
                    rtn = ConvertNy7aDemoConfig(element);
                }
                // NY7B/C type
                else if (element.Name == "Ny7bcDemoConfig")
                {
                    rtn = ConvertNy7bcDemoConfig(element);
                }
                // NY8-L type
                else if (element.Name == "Ny8LDemoConfig")
                {
                    rtn = ConvertNy8LDemoConfig(element);
                }
                // NX1 type
                else if (element.Name == "Nx1DemoConfig")
                {
                    // The Nx1DemoConfig name goes to ConvertNxpDemoConfig, which returns an
                    // Nx1DemoConfig.
                    rtn = ConvertNxpDemoConfig(element);
                }
            }

            return rtn;
        }

        // Demo configs
        private DemoConfigs ConvertDemoConfigs(XElement element)
        {
            // Returns null when the element is null or named otherwise. Read throws earlier when
            // DemoConfigs is missing, so from Read a collection is always built.
            DemoConfigs rtn = null;
            if ((element != null) && (element.Name == "DemoConfigs"))
            {
                rtn = new DemoConfigs();

                // DemoConfig
                foreach (XElement demoConfig in element.Descendants())
                {
                    // Descendants walks nested elements at every depth, not only direct children.
                    // Settings such as Volume return null and are skipped, but a config-named
                    // element nested anywhere inside would also be added.
                    IDemoConfig configElement = ConvertDemoConfig(demoConfig);
                    if (configElement != null)
                    {
                        // Configs are added in document order, which decides which one wins in the
                        // Current lookup below.
                        rtn.Add(configElement);
                    }
                }

                // Current
                XAttribute currentAttribute = element.Attribute("Current");
                if (currentAttribute != null)
                {
                    // The lookup runs after all configs are added, so Current can name a config
                    // that appears anywhere in the section.
                    string current = currentAttribute.Value;
                    foreach (IDemoConfig config in rtn)
                    {
                        // The string comparison is ordinal and case-sensitive. If nothing matches,
                        // Current stays as a new DemoConfigs set it.
                        if (config.Name == current)
                        {
                            rtn.Current = config;
                            // Stopping here means the first config with a duplicate name becomes
                            // Current.
                            break;
                        }
                    }
                }
            }

            return rtn;
        }

        // Midi file
        private MidiFile ConvertMidiFile(XElement element)
        {
            // The element name is not checked, because callers pass only MidiFile elements. After
            // Name and IsSelected, the method reads three optional wrapper elements, Markers,
            // Tracks and Channels. Each holds repeated children that are converted one by one and
            // appended in document order.
            MidiFile rtn = null;
            if (element != null)
            {
                rtn = new MidiFile();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // IsSelected
                XAttribute selectedAttribute = element.Attribute("IsSelected");
                if (selectedAttribute != null)
                {
                    rtn.IsSelected = Convert.ToBoolean(selectedAttribute.Value);
                }

                // Markers
                XElement markersElement = element.Element("Markers");
                if (markersElement != null)
                {
                    // Only direct children named Marker are read. Other children of Markers are
                    // ignored.
                    IEnumerable<XElement> markerElements = markersElement.Elements("Marker");
                    if (markerElements != null)
                    {
                        foreach (XElement markerElement in markerElements)
                        {
                            // Marker
                            Marker marker = new Marker();

                            // Text
                            XAttribute textAttribute = markerElement.Attribute("Text");
                            if (textAttribute != null)
                            {
                                marker.Text = textAttribute.Value;
                            }

                            // AbsoluteTime
                            XAttribute absoluteTimeAttribute = markerElement.Attribute("AbsoluteTime");
                            if (absoluteTimeAttribute != null)
                            {
                                // AbsoluteTime is parsed as a 64-bit integer, so values above the
                                // Int32 range are accepted.
                                marker.AbsoluteTime = Convert.ToInt64(absoluteTimeAttribute.Value);
                            }

                            //Remark
                            XAttribute remarkAttribute = markerElement.Attribute("Remark");
                            if (remarkAttribute != null)
                            {
                                marker.Remark = remarkAttribute.Value.ToString();
                            }

                            // MarkerType
                            XAttribute markerTypeAttribute = markerElement.Attribute("MarkerType");
                            if (markerTypeAttribute != null)
                            {
                                // The text is matched against the enum member names by exact,
                                // case-sensitive comparison. "envelopemarker" or an unknown name
                                // leaves MarkerType at the new Marker's value.
                                string type = markerTypeAttribute.Value.ToString();
                                if (type == MarkerType.EnvelopeMarker.ToString())
                                {
                                    marker.MarkerType = MarkerType.EnvelopeMarker;
                                }
                                else if (type == MarkerType.InstrumentMarker.ToString())
                                {
                                    marker.MarkerType = MarkerType.InstrumentMarker;
                                }
                            }
                            // Track
                            XAttribute trackAttribute = markerElement.Attribute("Track");
                            if (trackAttribute != null)
                            {
                                // Track is parsed as an integer. It is a separate attribute from
                                // the Tracks list read below.
                                marker.Track = Convert.ToInt32(trackAttribute.Value.ToString());
                            }

                            // Color
                            XElement colorElement = markerElement.Element("Color");
                            if (colorElement != null)
                            {
                                // These defaults apply only when a Color element exists, filling
                                // any component it omits. Example: Color with only R="10" gives
                                // (10, 0xA5, 0). Without a Color element the Marker keeps its own
                                // color.
                                byte r = 255;
                                byte g = 0xA5;
                                byte b = 0;

                                // R
                                XAttribute rAttribute = colorElement.Attribute("R");
                                if (rAttribute != null)
                                {
                                    // Convert.ToByte throws OverflowException outside 0 to 255,
                                    // e.g. R="256", which aborts the read.
                                    r = Convert.ToByte(rAttribute.Value);
                                }

                                // G
                                XAttribute gAttribute = colorElement.Attribute("G");
                                if (gAttribute != null)
                                {
                                    g = Convert.ToByte(gAttribute.Value);
                                }

                                // B
                                XAttribute bAttribute = colorElement.Attribute("B");
                                if (bAttribute != null)
                                {
                                    b = Convert.ToByte(bAttribute.Value);
                                }

                                // Color.FromRgb sets alpha to 255, so file colors are always fully
                                // opaque.
                                marker.Color = Color.FromRgb(r, g, b);
                            }

                            // Markers, Tracks and Channels are added to directly, so a new
                            // MidiFile must already hold these collections.
                            rtn.Markers.Add(marker);
                        }
                    }
                }

                // Tracks
                XElement tracksElement = element.Element("Tracks");
                if (tracksElement != null)
                {
                    IEnumerable<XElement> trackElements = tracksElement.Elements("Track");
                    if (trackElements != null)
                    {
                        foreach (XElement trackElement in trackElements)
                        {
                            // Each Track is created even with no attributes, so an empty Track
                            // element adds a track with its initial Number, Key and Volume.
                            Track track = new Track();

                            // Number
                            XAttribute numAttribute = trackElement.Attribute("Number");
                            if (numAttribute != null)
                            {
                                track.Number = Convert.ToInt32(numAttribute.Value);
                            }

                            // Key
                            XAttribute keyAttribute = trackElement.Attribute("Key");
                            if (keyAttribute != null)
                            {
                                track.Key = Convert.ToInt32(keyAttribute.Value);
                            }

                            // Volume
                            XAttribute volumeAttribute = trackElement.Attribute("Volume");
                            if (volumeAttribute != null)
                            {
                                track.Volume = Convert.ToInt32(volumeAttribute.Value);
                            }

                            rtn.Tracks.Add(track);
                        }
                    }
                }

                // Channels
                XElement channelsElement = element.Element("Channels");
                if (channelsElement != null)
                {
                    IEnumerable<XElement> channelElements = channelsElement.Elements("Channel");
                    if (channelElements != null)
                    {
                        foreach (XElement channelElement in channelElements)
                        {
                            // Number and IsConverted come from attributes. PatchChange children
                            // sit directly inside each Channel element, with no wrapper.
                            Channel channel = new Channel();

                            // Number
                            XAttribute numAttribute = channelElement.Attribute("Number");
                            if (numAttribute != null)
                            {
                                channel.Number = Convert.ToInt32(numAttribute.Value);
                            }

                            // IsConverted
                            XAttribute convertAttribute = channelElement.Attribute("IsConverted");
                            if (convertAttribute != null)
                            {
                                channel.IsConverted = Convert.ToBoolean(convertAttribute.Value);
                            }

                            // Patch changes are appended in document order, so a channel's list
                            // matches the file's sequence.
                            IEnumerable<XElement> instChangeElements = channelElement.Elements("PatchChange");
                            if (instChangeElements != null)
                            {
                                foreach (XElement instChangeElement in instChangeElements)
                                {
                                    // InstrumentChange
                                    PatchChange instChange = new PatchChange();

                                    // IsPrecussion
                                    XAttribute precussionAttribute = instChangeElement.Attribute("IsPercussion");
                                    if (precussionAttribute != null)
                                    {
                                        // The attribute read is IsPercussion, and it must hold
                                        // True or False text.
                                        instChange.IsPercussion = Convert.ToBoolean(precussionAttribute.Value);
                                    }

                                    // OriginalInstrumentId
                                    XAttribute orginstAttribute = instChangeElement.Attribute("OriginalPatch");
                                    if (orginstAttribute != null)
                                    {
                                        // OriginalPatch and NewPatch are both parsed as integers,
                                        // and neither is range-checked.
                                        instChange.OriginalPatch = Convert.ToInt32(orginstAttribute.Value);
                                    }

                                    // NewInstrumentId
                                    XAttribute newinstAttribute = instChangeElement.Attribute("NewPatch");
                                    if (newinstAttribute != null)
                                    {
                                        instChange.NewPatch = Convert.ToInt32(newinstAttribute.Value);
                                    }

                                    channel.PatchChanges.Add(instChange);
                                }
                            }

                            rtn.Channels.Add(channel);
                        }
                    }
                }
            }

            return rtn;
        }

        // Midi files
        private List<MidiFile> ConvertMidiFiles(XElement element)
        {
            // Returns null when the element is missing. The Ev1, Ev2 and EnvFiles converters
            // return an empty list in that case. Read guarantees MidiFiles exists, so a list is
            // built from there.
            List<MidiFile> rtn = null;
            if (element != null)
            {
                rtn = new List<MidiFile>();
                // Only direct MidiFile children are read, so MidiFile elements inside a
                // MidiPackFile are not pulled in here.
                foreach (XElement midiElement in element.Elements("MidiFile"))
                {
                    MidiFile midi = ConvertMidiFile(midiElement);
                    if (midi != null)
                    {
                        rtn.Add(midi);
                    }
                }
            }

            return rtn;
        }

        // Midi pack file
        private MidiPackFile ConvertMidiPackFile(XElement element)
        {
            // MidiFile children sit directly under the pack element and are parsed with the same
            // ConvertMidiFile. Markers, tracks and channels inside a pack therefore follow the
            // same rules.
            MidiPackFile rtn = null;
            if (element != null)
            {
                rtn = new MidiPackFile();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // IsSelected
                XAttribute selectedAttribute = element.Attribute("IsSelected");
                if (selectedAttribute != null)
                {
                    rtn.IsSelected = Convert.ToBoolean(selectedAttribute.Value);
                }

                // MidiFiles
                IEnumerable<XElement> midiElements = element.Elements("MidiFile");
                if (midiElements != null)
                {
                    foreach (XElement midiElement in midiElements)
                    {
                        MidiFile midiFile = ConvertMidiFile(midiElement);
                        if (midiFile != null)
                        {
                            rtn.MidiFiles.Add(midiFile);
                        }
                    }
                }
            }

            return rtn;
        }

        // Midi pack files
        private List<MidiPackFile> ConvertMidiPackFiles(XElement element)
        {
            // MidiPackFiles is optional in Read. When it is missing this returns null, and the
            // MprFile property is null, not empty.
            List<MidiPackFile> rtn = null;
            if (element != null)
            {
                rtn = new List<MidiPackFile>();
                foreach (XElement packElement in element.Elements("MidiPackFile"))
                {
                    MidiPackFile midipack = ConvertMidiPackFile(packElement);
                    if (midipack != null)
                    {
                        rtn.Add(midipack);
                    }
                }
            }

            return rtn;
        }

        // Wav file
        private WavFile ConvertWavFile(XElement element)
        {
            // Returns null unless the element is named exactly WavFile. The Ev1 and Ev2 converters
            // pass the child named WavFile, so this check passes for them.
            WavFile rtn = null;
            if ((element != null) && (element.Name == "WavFile"))
            {
                rtn = new WavFile();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value.ToString();
                }

                // BasePitch
                XAttribute basePitchAttribute = element.Attribute("BasePitch");
                if (basePitchAttribute != null)
                {
                    rtn.BasePitch = Convert.ToInt32(basePitchAttribute.Value);
                }

                // SampleRate
                XAttribute sampleRateAttribute = element.Attribute("SampleRate");
                if (sampleRateAttribute != null)
                {
                    // Parsed as an integer, so a fractional rate such as "22050.5" throws.
                    // SubpatchConfig parses its rate as a double.
                    rtn.SampleRate = Convert.ToInt32(sampleRateAttribute.Value);
                }

                // SampleCount
                XAttribute samplelenAttribute = element.Attribute("SampleCount");
                if (samplelenAttribute != null)
                {
                    // The stored length is twice SampleCount. Example: SampleCount="1000" gives
                    // SampleDataLength 2000.
                    rtn.SampleDataLength = 2 * Convert.ToInt32(samplelenAttribute.Value);
                }

                // Loop
                XElement loopElement = element.Element("Loop");
                if (loopElement != null)
                {
                    // -1 marks a missing bound, so a file value of -1 is treated the same as an
                    // absent attribute.
                    long start = -1;
                    long end = -1;

                    XAttribute startAttribute = loopElement.Attribute("Start");
                    if (startAttribute != null)
                    {
                        start = Convert.ToInt64(startAttribute.Value);
                    }

                    XAttribute endAttribute = loopElement.Attribute("End");
                    if (endAttribute != null)
                    {
                        end = Convert.ToInt64(endAttribute.Value);
                    }

                    // LoopRange is set only when both bounds are present. They are passed as
                    // written, without the reordering ConvertRange does, so Start=500 End=100
                    // gives Range(500, 100).
                    if ((start != -1) && (end != -1))
                    {
                        rtn.LoopRange = new Range(start, end);
                    }
                }
            }

            return rtn;
        }

        // Envelope node
        private INode ConvertEnvNode(XElement element)
        {
            // Returns null unless the element is named EnvNode. Otherwise the result's concrete
            // class depends on the Type attribute.
            INode rtn = null;
            if ((element != null) && (element.Name == "EnvNode"))
            {
                // LineNode is the fallback, and it is replaced only when Type reads exactly
                // "Curve".
                rtn = new LineNode();

                XAttribute typeAttribute = element.Attribute("Type");
                if ((typeAttribute != null) && (typeAttribute.Value.ToString() == "Curve"))
                {
                    // The comparison is case-sensitive, so "curve", "Line" or a missing Type all
                    // produce a LineNode.
                    rtn = new CurveNode();
                }

                XAttribute abscissaAttribute = element.Attribute("Abscissa");
                if (abscissaAttribute != null)
                {
                    // Abscissa and Ordinate are set through INode on whichever instance was
                    // chosen, so both node kinds get the same coordinates.
                    rtn.Abscissa = Convert.ToDouble(abscissaAttribute.Value);
                }

                XAttribute ordinateAttribute = element.Attribute("Ordinate");
                if (ordinateAttribute != null)
                {
                    rtn.Ordinate = Convert.ToDouble(ordinateAttribute.Value);
                }
            }

            return rtn;
        }

        // Envelope nodes
        private List<INode> ConvertEnvNodes(XElement element)
        {
            // Always returns a list, empty when the element is null or named otherwise, so callers
            // can enumerate the result without a null check.
            List<INode> rtn = new List<INode>();
            if ((element != null) && (element.Name == "EnvNodes"))
            {
                foreach (XElement node in element.Elements("EnvNode"))
                {
                    INode n = ConvertEnvNode(node);
                    if (n != null)
                    {
                        rtn.Add(n);
                    }
                }
            }

            return rtn;
        }

        // Range
        private Range ConvertRange(XElement element)
        {
            // Returns null when either bound is missing, when either equals -1, or when the bounds
            // are equal. Otherwise it orders them. Start=300 End=100 gives Range(100, 300), and
            // Start=End=50 gives null.
            Range rtn = null;
            if (element != null)
            {
                long start = -1;
                long end = -1;

                XAttribute startAttribute = element.Attribute("Start");
                if (startAttribute != null)
                {
                    start = Convert.ToInt64(startAttribute.Value);
                }

                XAttribute endAttribute = element.Attribute("End");
                if (endAttribute != null)
                {
                    end = Convert.ToInt64(endAttribute.Value);
                }

                if ((start != -1) && (end != -1))
                {
                    // Sorting the bounds lets a file hold them in either order and still give a
                    // range with start no greater than end.
                    long min = Math.Min(start, end);
                    long max = Math.Max(start, end);

                    // A zero-length range is discarded and becomes null instead of an empty Range.
                    if (min != max)
                    {
                        rtn = new Range(min, max);
                    }
                }
            }

            return rtn;
        }

        // ADSR
        private ADSR ConvertADSR(XElement element)
        {
            // Each phase is read only when its element exists. A present element whose range turns
            // out null still assigns null, replacing whatever a new ADSR holds for that phase.
            ADSR rtn = null;
            if ((element != null) && (element.Name == "ADSR"))
            {
                rtn = new ADSR();

                XElement attackElement = element.Element("Attack");
                if (attackElement != null)
                {
                    // Attack, Decay, Sustain and Release all go through ConvertRange, so each gets
                    // the same ordering and zero-length rules.
                    rtn.Attack = ConvertRange(attackElement);
                }

                XElement decayElement = element.Element("Decay");
                if (decayElement != null)
                {
                    rtn.Decay = ConvertRange(decayElement);
                }

                XElement sustainElement = element.Element("Sustain");
                if (sustainElement != null)
                {
                    rtn.Sustain = ConvertRange(sustainElement);
                }

                XElement releaseElement = element.Element("Release");
                if (releaseElement != null)
                {
                    rtn.Release = ConvertRange(releaseElement);
                }
            }

            return rtn;
        }

        // EV1 file
        private EnvFile ConvertEv1File(XElement element)
        {
            // Produces an EnvFile with FileName, WavFile and EnvNodes. ConvertEv2File builds the
            // same type and adds ADSR, so the two differ only in element names and that one field.
            EnvFile rtn = null;
            if ((element != null) && (element.Name == "Ev1File"))
            {
                rtn = new EnvFile();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    // The Name attribute is stored in the FileName property.
                    rtn.FileName = nameAttribute.Value.ToString();
                }

                // WavFile
                XElement wavFileElement = element.Element("WavFile");
                if (wavFileElement != null)
                {
                    // ConvertWavFile checks the name again. Since this lookup already asked for
                    // WavFile, a present element always yields an object.
                    rtn.WavFile = ConvertWavFile(wavFileElement);
                }

                // EnvNodes
                XElement envNodesElement = element.Element("EnvNodes");
                if (envNodesElement != null)
                {
                    // EnvNodes is assigned only when the element exists, so without it the EnvFile
                    // keeps its initial node list.
                    rtn.EnvNodes = ConvertEnvNodes(envNodesElement);
                }
            }

            return rtn;
        }

        // EV1 files
        private List<EnvFile> ConvertEv1Files(XElement element)
        {
            // Returns an empty list instead of null when Ev1Files is missing or misnamed.
            List<EnvFile> rtn = new List<EnvFile>();
            if ((element != null) && (element.Name == "Ev1Files"))
            {
                foreach (XElement file in element.Elements("Ev1File"))
                {
                    EnvFile ev1 = ConvertEv1File(file);
                    if (ev1 != null)
                    {
                        rtn.Add(ev1);
                    }
                }
            }

            return rtn;
        }

        // EV2 file
        private EnvFile ConvertEv2File(XElement element)
        {
            // Same as ConvertEv1File, plus an optional ADSR child.
            EnvFile rtn = null;
            if ((element != null) && (element.Name == "Ev2File"))
            {
                rtn = new EnvFile();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.FileName = nameAttribute.Value.ToString();
                }

                // WavFile
                XElement wavFileElement = element.Element("WavFile");
                if (wavFileElement != null)
                {
                    rtn.WavFile = ConvertWavFile(wavFileElement);
                }

                // EnvNodes
                XElement envNodesElement = element.Element("EnvNodes");
                if (envNodesElement != null)
                {
                    rtn.EnvNodes = ConvertEnvNodes(envNodesElement);
                }

                // ADSR
                XElement adsrElement = element.Element("ADSR");
                if (adsrElement != null)
                {
                    // ADSR is assigned only when the child exists, so an Ev2 file without it keeps
                    // the EnvFile's initial ADSR.
                    rtn.ADSR = ConvertADSR(adsrElement);
                }
            }

            return rtn;
        }

        // EV2 files
        private List<EnvFile> ConvertEv2Files(XElement element)
        {
            // Returns an empty list instead of null when the element is missing or misnamed.
            List<EnvFile> rtn = new List<EnvFile>();
            if ((element != null) && (element.Name == "Ev2Files"))
            {
                foreach (XElement file in element.Elements("Ev2File"))
                {
                    EnvFile ev2 = ConvertEv2File(file);
                    if (ev2 != null)
                    {
                        rtn.Add(ev2);
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Parses the same EnvNode markup as ConvertEnvNode, but into one EnvNode class with a Type
        /// flag instead of separate node classes. It serves only AdsrEnvFile entries.
        /// </summary>
        private EnvNode ConvertEnvNode2(XElement element)
        {
            EnvNode rtn = null;
            if ((element != null) && (element.Name == "EnvNode"))
            {
                rtn = new EnvNode();

                XAttribute typeAttribute = element.Attribute("Type");
                if ((typeAttribute != null) && (typeAttribute.Value.ToString() == "Curve"))
                {
                    // Type is set only for the exact text "Curve". Any other value leaves the type
                    // that a new EnvNode has.
                    rtn.Type = EnvNodeType.Curve;
                }

                XAttribute abscissaAttribute = element.Attribute("Abscissa");
                if (abscissaAttribute != null)
                {
                    rtn.Abscissa = Convert.ToDouble(abscissaAttribute.Value);
                }

                XAttribute ordinateAttribute = element.Attribute("Ordinate");
                if (ordinateAttribute != null)
                {
                    rtn.Ordinate = Convert.ToDouble(ordinateAttribute.Value);
                }
            }

            return rtn;
        }

        /// <summary>
        /// Returns a list in document order, empty when the element is missing or misnamed.
        /// </summary>
        private List<EnvNode> ConvertEnvNodes2(XElement element)
        {
            List<EnvNode> rtn = new List<EnvNode>();
            if ((element != null) && (element.Name == "EnvNodes"))
            {
                foreach (XElement node in element.Elements("EnvNode"))
                {
                    EnvNode n = ConvertEnvNode2(node);
                    if (n != null)
                    {
                        rtn.Add(n);
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Reads only Name and EnvNodes, using the EnvNode variant that carries a Type flag.
        /// </summary>
        private AdsrEnvFile ConvertAdsrEnvFile(XElement element)
        {
            AdsrEnvFile rtn = null;
            if ((element != null) && (element.Name == "AdsrEnvFile"))
            {
                rtn = new AdsrEnvFile();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value.ToString();
                }
                // EnvNodes
                XElement envNodesElement = element.Element("EnvNodes");
                if (envNodesElement != null)
                {
                    rtn.EnvNodes = ConvertEnvNodes2(envNodesElement);
                }
            }

            return rtn;
        }

        /// <summary>
        /// Reads AdsrEnvFile entries from an EnvFiles element. This is separate from
        /// ConvertEnvelopeFiles, which reads EnvelopeFile entries from the EnvelopeFiles section.
        /// </summary>
        private List<AdsrEnvFile> ConvertEnvFiles(XElement element)
        {
            List<AdsrEnvFile> rtn = new List<AdsrEnvFile>();
            if ((element != null) && (element.Name == "EnvFiles"))
            {
                foreach (XElement file in element.Elements("AdsrEnvFile"))
                {
                    AdsrEnvFile adsrEvFile = ConvertAdsrEnvFile(file);
                    if (adsrEvFile != null)
                    {
                        rtn.Add(adsrEvFile);
                    }
                }
            }

            return rtn;
        }

        // VoiceSynthesize
        private VoiceSynthesize ConvertVoiceSynthesize(XElement element)
        {
            // Returns null unless the element is named VoiceSynthesize. All three attributes are
            // kept as raw strings.
            VoiceSynthesize rtn = null;
            if ((element != null) && (element.Name == "VoiceSynthesize"))
            {
                rtn = new VoiceSynthesize();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // HeadCompressAlgorithm
                XAttribute headAttribute = element.Attribute("HeadCompressAlgorithm");
                if (headAttribute != null)
                {
                    rtn.HeadCompressAlgorithm = headAttribute.Value;
                }

                // TailCompressAlgorithm
                XAttribute tailAttribute = element.Attribute("TailCompressAlgorithm");
                if (tailAttribute != null)
                {
                    rtn.TailCompressAlgorithm = tailAttribute.Value;
                }
            }

            return rtn;
        }

        // SubpatchConfig
        private SubpatchConfig ConvertSubpatchConfig(XElement element)
        {
            // For any non-null element this returns an object, even with no attributes or
            // children. Voice data comes from the VoiceFile child, and synthesize settings plus
            // the nested VoiceSynthesize list come from the VoiceSynthesizes child.
            SubpatchConfig rtn = null;
            if (element != null)
            {
                rtn = new SubpatchConfig();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // VoiceFile
                XElement voiceElement = element.Element("VoiceFile");
                if (voiceElement != null)
                {
                    XAttribute nameAtt = voiceElement.Attribute("Name");
                    if (nameAtt != null)
                    {
                        rtn.VoiceFile = nameAtt.Value;
                    }

                    XAttribute rateAtt = voiceElement.Attribute("SampleRate");
                    if (rateAtt != null)
                    {
                        // SampleRate and DataLength are parsed as doubles here, so fractional
                        // values are accepted.
                        rtn.SampleRate = Convert.ToDouble(rateAtt.Value);
                    }

                    XAttribute dataAtt = voiceElement.Attribute("DataLength");
                    if (dataAtt != null)
                    {
                        rtn.DataLength = Convert.ToDouble(dataAtt.Value);
                    }
                }

                // VoiceSynthesizes
                XElement synthesizesElement = element.Element("VoiceSynthesizes");
                if (synthesizesElement != null)
                {
                    XAttribute modeAtt = synthesizesElement.Attribute("Mode");
                    if (modeAtt != null)
                    {
                        rtn.SynthesizeMode = modeAtt.Value;
                    }

                    XAttribute timeAtt = synthesizesElement.Attribute("Time");
                    if (timeAtt != null)
                    {
                        // Time is parsed as a double with the current culture, like the other
                        // floating-point attributes.
                        rtn.SynthesizeTime = Convert.ToDouble(timeAtt.Value);
                    }

                    XAttribute envAtt = synthesizesElement.Attribute("EnvFile");
                    if (envAtt != null)
                    {
                        // EnvFile is stored as the raw attribute string. It is not resolved
                        // against the envelope file lists.
                        rtn.EnvFile = envAtt.Value;
                    }

                    IEnumerable<XElement> synthesizeElements = synthesizesElement.Elements("VoiceSynthesize");
                    if (synthesizeElements != null)
                    {
                        foreach (XElement synthesizeElement in synthesizeElements)
                        {
                            // Each nested element is named VoiceSynthesize, so each one converts
                            // and is appended in document order.
                            VoiceSynthesize synthesize = ConvertVoiceSynthesize(synthesizeElement);
                            if (synthesize != null)
                            {
                                rtn.VoiceSynthesizes.Add(synthesize);
                            }
                        }
                    }
                }
            }

            return rtn;
        }

        // PatchConfig
        private PatchConfig ConvertPatchConfig(XElement element)
        {
            // The Number attribute is parsed as an integer. SubpatchConfigs is a wrapper whose
            // SubpatchConfig children are converted in document order.
            PatchConfig rtn = null;
            if (element != null)
            {
                rtn = new PatchConfig();

                // OriginalNumber
                XAttribute oriAttribute = element.Attribute("Number");
                if (oriAttribute != null)
                {
                    rtn.Number = Convert.ToInt32(oriAttribute.Value);
                }

                // PatchName
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // SubpatchConfigs
                XElement subpatchConfigsElement = element.Element("SubpatchConfigs");
                if (subpatchConfigsElement != null)
                {
                    IEnumerable<XElement> subpatchElements = subpatchConfigsElement.Elements("SubpatchConfig");
                    foreach (XElement subpatchElement in subpatchElements)
                    {
                        SubpatchConfig subpatch = ConvertSubpatchConfig(subpatchElement);
                        // ConvertSubpatchConfig returns null only for a null element, which
                        // Elements never yields, so each child adds one entry.
                        rtn.SubpatchConfigs.Add(subpatch);
                    }
                }
            }

            return rtn;
        }

        // IdbFileConfig
        private IdbFileConfig ConvertIdbFileConfig(XElement element)
        {
            // Name is mandatory. Without it the method throws, which aborts ConvertIdbFileConfigs
            // and Read. The Ev1, Ev2 and EnvFiles lists are replaced only when their elements
            // exist.
            IdbFileConfig rtn = null;
            if (element != null)
            {
                // Holds the Name of the PatchConfigs group currently handled in the loop below.
                string name = string.Empty;

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn = new IdbFileConfig();
                    rtn.Name = nameAttribute.Value;
                }
                else
                {
                    // This exception passes through ConvertIdbFileConfigs and Read uncaught, so
                    // one nameless IdbFileConfig fails the whole project load.
                    throw new Exception("Empty idb file name.");
                }

                //Ev1Files
                XElement Ev1Element = element.Element("Ev1Files");
                if (Ev1Element != null)
                {
                    rtn.Ev1Files = ConvertEv1Files(Ev1Element);
                }

                //Ev2Files
                XElement Ev2Element = element.Element("Ev2Files");
                if (Ev2Element != null)
                {
                    rtn.Ev2Files = ConvertEv2Files(Ev2Element);
                }

                //EnvFiles
                XElement EnvElement = element.Element("EnvFiles");
                if (EnvElement != null)
                {
                    rtn.EnvFiles = ConvertEnvFiles(EnvElement);
                }

                // PatchConfigs
                IEnumerable<XElement> patchConfigsElements = element.Elements("PatchConfigs");
                // A file may hold several PatchConfigs groups, and each group's Name picks the
                // target list. Groups with other names or no Name are ignored. Groups with the
                // same name append: two Instruments groups with 3 and 2 entries give 5
                // instruments.
                foreach (XElement element1 in patchConfigsElements)
                {
                    XAttribute nameAttribute1 = element1.Attribute("Name");
                    if (nameAttribute1 != null)
                    {
                        name = nameAttribute1.Value;
                        // The comparison is ordinal and case-sensitive, so "instruments" matches
                        // neither list.
                        if (name == "Instruments")
                        {
                            IEnumerable<XElement> patchConfigElements = element1.Elements("PatchConfig");
                            foreach (XElement patchConfigElement in patchConfigElements)
                            {
                                PatchConfig patchConfig = ConvertPatchConfig(patchConfigElement);
                                if (patchConfig != null)
                                {
                                    // Instruments and Percussions are added to directly, so a new
                                    // IdbFileConfig must already hold both collections.
                                    rtn.Instruments.Add(patchConfig);
                                }
                            }
                        }
                        else if (name == "Percussions")
                        {
                            IEnumerable<XElement> patchConfigElements = element1.Elements("PatchConfig");
                            foreach (XElement patchConfigElement in patchConfigElements)
                            {
                                PatchConfig patchConfig = ConvertPatchConfig(patchConfigElement);
                                if (patchConfig != null)
                                {
                                    rtn.Percussions.Add(patchConfig);
                                }
                            }
                        }
                    }
                }
            }

            return rtn;
        }

        // IdbFileConfigs
        private IdbFileConfigs ConvertIdbFileConfigs(XElement element)
        {
            // IdbFileConfigs is optional in Read. When it is missing this returns null, so the
            // MprFile property is null.
            IdbFileConfigs rtn = null;
            if (element != null)
            {
                rtn = new IdbFileConfigs();

                // IdbFileConfig
                IEnumerable<XElement> fileElements = element.Elements("IdbFileConfig");
                // Configs are added in document order. A missing Name in any one of them throws
                // from ConvertIdbFileConfig.
                foreach (XElement fileElement in fileElements)
                {
                    IdbFileConfig fileConfig = ConvertIdbFileConfig(fileElement);
                    if (fileConfig != null)
                    {
                        rtn.Add(fileConfig);
                    }
                }
                // Current
                XAttribute currentAttribute = element.Attribute("Current");
                if (currentAttribute != null)
                {
                    // Current is picked the same way as in ConvertDemoConfigs: the first config
                    // whose Name matches exactly. If none matches, Current is left unchanged.
                    string current = currentAttribute.Value;
                    foreach (IdbFileConfig config in rtn)
                    {
                        if (config.Name == current)
                        {
                            rtn.Current = config;
                            break;
                        }
                    }
                }
            }

            return rtn;
        }

        // EnvelopeFile
        private EnvelpoeFile ConvertEnvelopeFile(XElement element)
        {
            // Creates a file only when the Name attribute exists. Nameless entries return null,
            // and ConvertEnvelopeFiles drops them.
            EnvelpoeFile rtn = null;
            if (element != null)
            {
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn = new EnvelpoeFile() { Name = nameAttribute.Value };
                }
            }

            return rtn;
        }

        // EnvelopeFiles
        private List<EnvelpoeFile> ConvertEnvelopeFiles(XElement element)
        {
            // Returns null when EnvelopeFiles is missing, and a possibly empty list otherwise.
            List<EnvelpoeFile> rtn = null;
            if (element != null)
            {
                rtn = new List<EnvelpoeFile>();

                IEnumerable<XElement> fileElement = element.Elements("EnvelopeFile");
                foreach (XElement file in fileElement)
                {
                    EnvelpoeFile fileConfig = ConvertEnvelopeFile(file);
                    if (fileConfig != null)
                    {
                        rtn.Add(fileConfig);
                    }
                }
            }

            return rtn;
        }

        // InstrumentFile
        private InstrumentFile ConvertInstrumentFile(XElement element)
        {
            // Always creates an object for a non-null element. Name and BasePitch stay at their
            // initial values when their attributes are absent.
            InstrumentFile rtn = null;
            if (element != null)
            {
                rtn = new InstrumentFile();

                // Name
                XAttribute nameAttribute = element.Attribute("Name");
                if (nameAttribute != null)
                {
                    rtn.Name = nameAttribute.Value;
                }

                // BasePitch
                XAttribute pitchAttribute = element.Attribute("BasePitch");
                if (pitchAttribute != null)
                {
                    // BasePitch is parsed as an integer, so fractional text throws.
                    rtn.BasePitch = Convert.ToInt32(pitchAttribute.Value);
                }
            }

            return rtn;
        }

        // InstrumentFiles
        private List<InstrumentFile> ConvertInstrumentFiles(XElement element)
        {
            // Returns null when InstrumentFiles is missing. Entries are never null, so the null
            // check keeps none out.
            List<InstrumentFile> rtn = null;
            if (element != null)
            {
                rtn = new List<InstrumentFile>();

                IEnumerable<XElement> fileElement = element.Elements("InstrumentFile");
                foreach (XElement file in fileElement)
                {
                    InstrumentFile fileConfig = ConvertInstrumentFile(file);
                    if (fileConfig != null)
                    {
                        rtn.Add(fileConfig);
                    }
                }
            }

            return rtn;
        }

        #endregion

        #region public functions

        /// <summary>
        /// Read project file.
        /// </summary>
        public MprFile Read(string filePath)
        {
            // Checking existence first gives a message with the path before XDocument.Load, which
            // would otherwise throw its own exception for a missing file.
            if (!File.Exists(filePath))
            {
                throw new Exception(filePath + " isn't found.");
            }

            // Records a missing required section, so all four lookups run before one exception is
            // thrown.
            bool ret = false;

            // XDocument.Load throws XmlException on malformed XML. Nothing here catches it.
            XDocument doc = XDocument.Load(filePath);
            // doc.Element looks only at the root, and it must be named MprProjectFile with no
            // namespace.
            XElement rootElement = doc.Element("MprProjectFile");
            if (rootElement == null)
            {
                throw new Exception(Path.GetFileName(filePath) + " is invalid project file.");
            }

            // FormatVersion element
            XElement formatVersionElement = rootElement.Element("FormatVersion");
            if (formatVersionElement == null)
            {
                ret = true;
            }

            // ToolInformation element
            XElement toolInfoElement = rootElement.Element("ToolInformation");
            if (toolInfoElement == null)
            {
                ret = true;
            }

            // DemoConfigs element
            XElement demoConfigsElement = rootElement.Element("DemoConfigs");
            if (demoConfigsElement == null)
            {
                ret = true;
            }

            // MidiFiles element
            XElement midifilesElement = rootElement.Element("MidiFiles");
            if (midifilesElement == null)
            {
                ret = true;
            }

            // MidiPackFiles element
            XElement midipackfilesElement = rootElement.Element("MidiPackFiles");

            // EnvelopeFiles element
            XElement envFileElement = rootElement.Element("EnvelopeFiles");

            // InstrumentFiles element
            XElement instrumentFileElement = rootElement.Element("InstrumentFiles");

            // IdbFileConfigs element
            XElement idbfileconfigsElement = rootElement.Element("IdbFileConfigs");

            // Only FormatVersion, ToolInformation, DemoConfigs and MidiFiles set the flag.
            // MidiPackFiles, EnvelopeFiles, InstrumentFiles and IdbFileConfigs may be absent.
            if (ret)
            {
                // Uses the same message as the wrong-root case, so the caller cannot tell which
                // section was missing.
                throw new Exception(Path.GetFileName(filePath) + " is invalid project file.");
            }

            // The converters run in initializer order. Any parse error, or a nameless
            // IdbFileConfig, throws before the MprFile is returned, so no partial object comes
            // out. Missing optional sections leave their properties null.
            return new MprFile()
            {
                FormatVersion = ConvertFormatVersion(formatVersionElement),
                ToolInformation = ConvertToolInformation(toolInfoElement),
                DemoConfigs = ConvertDemoConfigs(demoConfigsElement),
                MidiFiles = ConvertMidiFiles(midifilesElement),
                MidiPackFiles = ConvertMidiPackFiles(midipackfilesElement),
                EnvelpoeFiles = ConvertEnvelopeFiles(envFileElement),
                InstrumentFiles = ConvertInstrumentFiles(instrumentFileElement),
                IdbFileConfigs = ConvertIdbFileConfigs(idbfileconfigsElement)
            };
        }

        #endregion
    }
}
