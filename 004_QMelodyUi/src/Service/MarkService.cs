/*
 * Provides per-chip-series catalogues for marks: which mark types a series offers, which of those
 * apply to a given track, the default type, and the numbered entries with their labels for each
 * type. It also turns a MarkModel into a compact text code. A UI typically gets types from
 * GetMarkTypeList, passes them to GetMarkTypeModelList, which filters them with SupportMarkType
 * and adds an abbreviation and colour, and then calls GetMarkNumberList, which hands off to a
 * per-series builder that uses the tag helpers. The class keeps no state, so calls can come in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Media;
using System.Windows.Media;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Utils;

namespace QMelody.Ui.Service
{
    internal class MarkService
    {
        /// <summary>
        /// Each call returns a new list, so callers can change it freely. An unknown series gets an
        /// empty list. Ny2A2B offers QLedMarkNonOutput where Ny2C offers QLedMark.
        /// </summary>
        public List<MarkType> GetMarkTypeList(IcSeries series)
        {
            switch (series)
            {
                case IcSeries.Ny5B5C: return new List<MarkType>{MarkType.MusicMark};
                case IcSeries.Ny5A: return new List<MarkType> {MarkType.MusicMark, MarkType.EnvelopeMark, MarkType.InstrumentMark};
                case IcSeries.Ny2C: return new List<MarkType>{MarkType.TimbreMark,MarkType.CombineMark,MarkType.QLedMark, MarkType.EnvelopeLengthMark, MarkType.BrightnessMark};
                case IcSeries.Ny2A2B: return new List<MarkType>{MarkType.TimbreMark,MarkType.CombineMark,MarkType.QLedMarkNonOutput};
                default: return new List<MarkType>();
            }
        }

        /// <summary>
        /// Keeps the order of the types passed in and drops those the track does not support; every
        /// model starts visible. Example for Ny5A with Music, Envelope and Instrument: track 3
        /// yields Music and Instrument, because Envelope excludes track 3. Track 2 yields Music and
        /// Envelope, because Instrument needs track 3 or higher.
        /// </summary>
        public ObservableCollection<MarkTypeModel> GetMarkTypeModelList(IcSeries series, List<MarkType> types, int trackIndex)
        {
            var result = new ObservableCollection<MarkTypeModel>();
            foreach ( var type in types )
            {
                if (SupportMarkType(series, type,trackIndex))
                {
                    var color = GetMarkTypeColor(type);
                    var markTypeModel = new MarkTypeModel
                    {
                        MarkType = type,
                        Abbreviate = GetMarkTypeAbbreviate(type),
                        Color = color,
                        IsVisible = true
                    };
                    result.Add(markTypeModel);
                }
            }

            return result;
        }

        /// <summary>
        /// The colour is looked up by the enum's integer value, so changing the numeric values of
        /// MarkType changes the colours shown.
        /// </summary>
        public Brush GetMarkTypeColor(MarkType type)
        {
            return CustomColorUtils.GetMarkTypeColor((int)type);
        }

        /// <summary>
        /// Unknown series return true here, while GetMarkTypeList gives them no types at all. On
        /// Ny2C, QLed and Brightness marks belong only to track 1.
        /// </summary>
        public bool SupportMarkType(IcSeries series, MarkType markType, int trackIndex)
        {
            switch (series)
            {
                case IcSeries.Ny5B5C: return true;
                case IcSeries.Ny5A: 
                    return markType switch
                    {
                        MarkType.EnvelopeMark => !(trackIndex == 3),
                        MarkType.InstrumentMark => trackIndex >= 3,
                        _ => true
                    };
                case IcSeries.Ny2A2B: return true;
                case IcSeries.Ny2C: 
                    return markType switch
                    {
                        MarkType.QLedMark or MarkType.BrightnessMark => trackIndex == 1,
                        _ => true
                    };
                default: return true;
            }
        }

        /// <summary>
        /// Unlisted series get MarkType.UnKnow, which has no abbreviation and no number list.
        /// </summary>
        public MarkType GetDefaultMarkType(IcSeries series)
        {
            return series switch
            {
                IcSeries.Ny5B5C or IcSeries.Ny5A => MarkType.MusicMark,
                IcSeries.Ny2C or  IcSeries.Ny2A2B => MarkType.TimbreMark,
                _ => MarkType.UnKnow
            };
        }

        public List<MarkMethodType> GetMarkMethodTypeList()
        {
            // Every enum value is returned, ordered by underlying numeric value, so a new enum
            // member appears in the list automatically.
            return System.Enum.GetValues(typeof(MarkMethodType)).Cast<MarkMethodType>().ToList();
        }

        public List<NotationType> GetNotationTypeList()
        {
            return System.Enum.GetValues(typeof(NotationType)).Cast<NotationType>().ToList();
        }

        /// <summary>
        /// Pins are numbered 1 to 5, which is the O&lt;n&gt; part of the text from
        /// ConvertMarkString.
        /// </summary>
        public List<int> GetOutputPinList()
        {
            var result = new List<int>();
            for (int i = 0; i < 5; i++) result.Add(i+1);
            return result;
        }

        /// <summary>
        /// The Ny5B5C builder serves both chips in that series, and the Ny2A builder serves Ny2A2B.
        /// </summary>
        public List<MarkNumberModel> GetMarkNumberList(IcSeries series, MarkType type)
        {
            switch (series)
            {
                case IcSeries.Ny5B5C: return GetNy5BMarkNumberList(type);
                case IcSeries.Ny5A: return GetNy5AMarkNumberList(type);
                case IcSeries.Ny2C: return GetNy2CMarkNumberList(type);
                case IcSeries.Ny2A2B: return GetNy2AMarkNumberList(type);
                default: return new List<MarkNumberModel>();
            }
        }

        /// <summary>
        /// Only MusicMark has entries, numbered 1 to 255 with empty tags. Any other type gives an
        /// empty list, even though SupportMarkType accepts every type for this series.
        /// </summary>
        private List<MarkNumberModel> GetNy5BMarkNumberList(MarkType type)
        {
            var result = new List<MarkNumberModel>();
            if (type == MarkType.MusicMark)
            {
                for (int i = 1; i < 256; i++)
                {
                    result.Add(new MarkNumberModel
                    {
                        Index = i,
                        Tag = string.Empty,
                        Type = type,
                        Abbreviate = GetMarkTypeAbbreviate(type)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Music, Envelope and Instrument marks each get entries 1 to 15 with empty tags. Other
        /// types give an empty list.
        /// </summary>
        private List<MarkNumberModel> GetNy5AMarkNumberList(MarkType type)
        {
            var result = new List<MarkNumberModel>();
            if (type == MarkType.MusicMark || type == MarkType.EnvelopeMark || type == MarkType.InstrumentMark)
            {
                for (int i = 1; i < 16; i++)
                {
                    result.Add(new MarkNumberModel
                    {
                        Index = i,
                        Tag = string.Empty,
                        Type = type,
                        Abbreviate = GetMarkTypeAbbreviate(type)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Loop upper bounds are exclusive, so this gives Timbre 1–2, Combine 1 and QLedNonOutput
        /// 1–8. Each index asked for has a non-empty tag from its helper.
        /// </summary>
        private List<MarkNumberModel> GetNy2AMarkNumberList(MarkType type)
        {
            var result = new List<MarkNumberModel>();
            switch (type)
            {
                case MarkType.TimbreMark:
                    for (int i = 1; i < 3; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetTimbreMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
                case MarkType.CombineMark:
                    for (int i = 1; i < 2; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetCombineMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
                case MarkType.QLedMarkNonOutput:
                    for (int i = 1; i < 9; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetNy2AqLedMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
            }

            return result;
        }
        
        /// <summary>
        /// Timbre and Combine are the same as on Ny2A. QLed runs 1–8 with Ny2C labels,
        /// EnvelopeLength runs 1–2 and Brightness runs 1–4. Types not handled give an empty list.
        /// </summary>
        private List<MarkNumberModel> GetNy2CMarkNumberList(MarkType type)
        {
            var result = new List<MarkNumberModel>();
            switch (type)
            {
                case MarkType.TimbreMark:
                    for (int i = 1; i < 3; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetTimbreMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
                case MarkType.CombineMark:
                    for (int i = 1; i < 2; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetCombineMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
                case MarkType.QLedMark:
                    for (int i = 1; i < 9; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetNy2CqLedMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
                case MarkType.EnvelopeLengthMark:
                    for (int i = 1; i < 3; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetEnvelopeLengthMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
                case MarkType.BrightnessMark:
                    for (int i = 1; i < 5; i++)
                    {
                        result.Add(new MarkNumberModel
                        {
                            Index = i,
                            Tag = GetBrightnessMarkTag(i),
                            Type = type,
                            Abbreviate = GetMarkTypeAbbreviate(type)
                        });
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// The letters are not unique: both Envelope types map to "E" and both QLed types to "Q".
        /// The letter alone cannot tell these types apart.
        /// </summary>
        public static string GetMarkTypeAbbreviate(MarkType type)
        {
            return type switch
            {
                MarkType.BrightnessMark => "B",
                MarkType.CombineMark => "C",
                MarkType.EnvelopeLengthMark => "E",
                MarkType.EnvelopeMark => "E",
                MarkType.InstrumentMark => "I",
                MarkType.MusicMark => "M",
                MarkType.QLedMark => "Q",
                MarkType.QLedMarkNonOutput => "Q",
                MarkType.TimbreMark => "T",
                _ => string.Empty
            };
        }


        /// <summary>
        /// Index 1 or 2 gives a label; any other index gives an empty string. The same rule holds
        /// for the tag helpers below for their own ranges.
        /// </summary>
        internal string GetTimbreMarkTag(int index)
        {
            return index switch
            {
                1 => "Square",
                2 => "Patch",
                _ => string.Empty
            };
        }

        internal string GetCombineMarkTag(int index)
        {
            return index switch
            {
                1 => "Combine",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Entries 1, 2, 7 and 8 match the Ny2C labels below. Entries 3–6 here are brightness
        /// percentages, where Ny2C has flash rates and on/off.
        /// </summary>
        internal string GetNy2AqLedMarkTag(int index)
        {
            return index switch
            {
                1 => "Flash_Note",
                2 => "Flash_Env",
                3 => "100%",
                4 => "66%",
                5 => "33%",
                6 => "0%",
                7 => "Ascend",
                8 => "Descend",
                _ => string.Empty
            };
        }

        internal string GetNy2CqLedMarkTag(int index)
        {
            return index switch
            {
                1 => "Flash_Note",
                2 => "Flash_Env",
                3 => "8Hz",
                4 => "16Hz",
                5 => "LED_On",
                6 => "LED_Off",
                7 => "Ascend",
                8 => "Descend",
                _ => string.Empty
            };
        }

        internal string GetEnvelopeLengthMarkTag(int index)
        {
            return index switch
            {
                1 => "Special Length",
                2 => "Normal Length",
                _ => string.Empty
            };
        }

        internal string GetBrightnessMarkTag(int index)
        {
            return index switch
            {
                1 => "100%",
                2 => "75%",
                3 => "50%",
                4 => "25%",
                _ => string.Empty
            };
        }


        /// <summary>
        /// Produces letter+index, then "=O&lt;pin&gt;" only for Brightness and QLed marks, then
        /// R-G-B and the zero-based track. Example: QLedMark index 3, OutputPin 2, colour
        /// (255,128,0), TrackIndex 1 gives "Q3=O2-255-128-0-0". EnvelopeMark and EnvelopeLengthMark
        /// produce identical layouts.
        /// </summary>
        internal static string ConvertMarkString(MarkModel markModel)
        {
            var mark = markModel;
            // A brush that is not a SolidColorBrush, or a null brush, becomes null here, so its
            // channels are written as 0-0-0.
            var color = markModel.MarkColor as SolidColorBrush;
            switch (mark.Type)
            {
                case MarkType.BrightnessMark: return $"B{mark.Index}=O{mark.OutputPin}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.QLedMark: return $"Q{mark.Index}=O{mark.OutputPin}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.QLedMarkNonOutput: return $"Q{mark.Index}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.MusicMark: return $"M{mark.Index}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.EnvelopeMark: return $"E{mark.Index}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.InstrumentMark: return $"I{mark.Index}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.TimbreMark: return $"T{mark.Index}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.CombineMark: return $"C{mark.Index}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                case MarkType.EnvelopeLengthMark: return $"E{mark.Index}-{color?.Color.R ?? 0}-{color?.Color.G ?? 0}-{color?.Color.B ?? 0}-{mark.TrackIndex-1}";
                // UnKnow and any other type produce an empty string.
                default: return string.Empty;
            }
        }
    }
}
