// Stand-in for the maker's Nyquest.Md2FileConverter.SoundFile library: an NY5 IDB file (.idb).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Nyquest.Core;

namespace Nyquest.Md2FileConverter.SoundFile
{
    /// <summary>
    /// An NY5 IDB file; this stand-in keeps it as XML, which round-trips what the parts write.
    /// </summary>
    public class IdbFile2
    {
        public string Date { get; set; } = string.Empty;

        public string CopyRight { get; set; } = string.Empty;

        public string SystemDefine { get; set; } = string.Empty;

        /// <summary>
        /// The IC series the IDB is for, e.g. "NY5A" or "NY5B/5C".
        /// </summary>
        public string Comment { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// The path the file was opened from.
        /// </summary>
        public string strFileName { get; private set; } = string.Empty;

        public List<Patch> Patches { get; } = new List<Patch>();

        public List<Patch> Drums { get; } = new List<Patch>();

        public bool Open(string filePath)
        {
            return Open(filePath, null, CancellationToken.None);
        }

        /// <summary>
        /// Reads the file, or the IDB file that an MD2 package (.md2) holds; false when it is missing or not an
        /// IDB file.
        /// </summary>
        public bool Open(string filePath, IProgressHandler progressHandler, CancellationToken cancellationToken)
        {
            string packageDirectory = null;
            try
            {
                string idbFilePath = filePath;
                if (string.Equals(Path.GetExtension(filePath), ".md2", StringComparison.OrdinalIgnoreCase))
                {
                    idbFilePath = new Md2File(File.OpenRead(filePath)).IdbFileName;
                    packageDirectory = Path.GetDirectoryName(idbFilePath);
                }
                XElement root = XElement.Load(idbFilePath);
                if (root.Name != "Idb")
                {
                    return false;
                }
                Date = (string)root.Attribute("Date") ?? string.Empty;
                CopyRight = (string)root.Attribute("CopyRight") ?? string.Empty;
                SystemDefine = (string)root.Attribute("SystemDefine") ?? string.Empty;
                Comment = (string)root.Attribute("Comment") ?? string.Empty;
                Version = (string)root.Attribute("Version") ?? string.Empty;
                FileName = (string)root.Attribute("FileName") ?? string.Empty;
                Patches.Clear();
                Patches.AddRange(root.Elements("Patches").Elements("Patch").Select(ReadPatch));
                Drums.Clear();
                Drums.AddRange(root.Elements("Drums").Elements("Patch").Select(ReadPatch));
                strFileName = filePath;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Xml.XmlException
                || ex is FormatException || ex is ArgumentException || ex is InvalidDataException)
            {
                return false;
            }
            finally
            {
                if (packageDirectory != null)
                {
                    IOUtils.SafeDeleteDirectory(packageDirectory);
                }
            }
        }

        /// <summary>
        /// Sets the values that are worked out at writing: the date.
        /// </summary>
        public void WriteIDBFileValue()
        {
            Date = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public void Write(string filePath)
        {
            XElement root = new XElement("Idb",
                new XAttribute("Date", Date ?? string.Empty),
                new XAttribute("CopyRight", CopyRight ?? string.Empty),
                new XAttribute("SystemDefine", SystemDefine ?? string.Empty),
                new XAttribute("Comment", Comment ?? string.Empty),
                new XAttribute("Version", Version ?? string.Empty),
                new XAttribute("FileName", FileName ?? string.Empty),
                new XElement("Patches", Patches.Select(WritePatch)),
                new XElement("Drums", Drums.Select(WritePatch)));
            root.Save(filePath);
        }

        private static XElement WritePatch(Patch patch)
        {
            return new XElement("Patch",
                new XAttribute("ID", patch.ID ?? string.Empty),
                new XAttribute("Name", patch.Name ?? string.Empty),
                patch.SubPatchs.Select(s => new XElement("SubPatch",
                    new XAttribute("ID", s.ID ?? string.Empty),
                    new XAttribute("Name", s.Name ?? string.Empty),
                    s.SubPatchInfo == null ? null : WritePatchData("Info", s.SubPatchInfo),
                    s.PatchDatas.Select(WriteNywPatch))),
                patch.PatchDatas.Select(WriteNywPatch));
        }

        private static Patch ReadPatch(XElement element)
        {
            Patch patch = new Patch
            {
                ID = ReadPatchId((string)element.Attribute("ID")),
                Name = (string)element.Attribute("Name")
            };
            patch.SubPatchs.AddRange(element.Elements("SubPatch").Select(s => new SubPatch
            {
                ID = (string)s.Attribute("ID"),
                Name = (string)s.Attribute("Name"),
                SubPatchInfo = s.Element("Info") == null ? null : ReadPatchData(s.Element("Info")),
                PatchDatas = s.Elements("Nyw").Select(ReadNywPatch).ToList()
            }));
            patch.PatchDatas.AddRange(element.Elements("Nyw").Select(ReadNywPatch));
            return patch;
        }

        /// <summary>
        /// A patch ID is written as it is given: a kind (IG timbre, IP percussion), the one-digit index of the
        /// IDB in its project and the patch number, e.g. IG05. It is read back as the patch number ("5");
        /// a plain number stays as it is.
        /// </summary>
        private static string ReadPatchId(string id)
        {
            Match match = Regex.Match(id ?? string.Empty, @"^I[GP]\d(\d+)$");
            return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : id;
        }

        private static XElement WriteNywPatch(NYWPatch patch)
        {
            return new XElement("Nyw", new XAttribute("FileName", patch.FileName ?? string.Empty),
                patch.Info == null ? null : WritePatchData("Info", patch.Info));
        }

        private static NYWPatch ReadNywPatch(XElement element)
        {
            return new NYWPatch
            {
                FileName = (string)element.Attribute("FileName"),
                Info = element.Element("Info") == null ? null : ReadPatchData(element.Element("Info"))
            };
        }

        private static XElement WritePatchData(string name, PatchData data)
        {
            return new XElement(name,
                new XAttribute("Mode", data.Mode),
                new XAttribute("MaxPitch", data.MaxPitch),
                new XAttribute("MinPitch", data.MinPitch),
                new XAttribute("BasePitch", data.BasePitch),
                new XAttribute("BitPerSample", data.BitPerSample),
                new XAttribute("SampleRate", data.SampleRate),
                new XAttribute("Interval", data.Interval),
                new XAttribute("Step", data.Step),
                new XAttribute("Tempo", data.Tempo),
                new XAttribute("Factor", data.Factor),
                new XAttribute("RomSize", data.RomSize),
                (data.EnvList ?? new List<PointF>()).Select(p => new XElement("Env",
                    new XAttribute("X", p.X.ToString("R", CultureInfo.InvariantCulture)),
                    new XAttribute("Y", p.Y.ToString("R", CultureInfo.InvariantCulture)))),
                new XElement("Wave", System.Convert.ToBase64String((data.WaveInfo ?? new List<byte>()).ToArray())));
        }

        private static PatchData ReadPatchData(XElement element)
        {
            return new PatchData
            {
                Mode = (int)element.Attribute("Mode"),
                MaxPitch = (int)element.Attribute("MaxPitch"),
                MinPitch = (int)element.Attribute("MinPitch"),
                BasePitch = (int)element.Attribute("BasePitch"),
                BitPerSample = (int)element.Attribute("BitPerSample"),
                SampleRate = (int)element.Attribute("SampleRate"),
                Interval = (int)element.Attribute("Interval"),
                Step = (int)element.Attribute("Step"),
                Tempo = (int)element.Attribute("Tempo"),
                Factor = (int)element.Attribute("Factor"),
                RomSize = (int)element.Attribute("RomSize"),
                EnvList = element.Elements("Env").Select(e => new PointF((float)e.Attribute("X"), (float)e.Attribute("Y"))).ToList(),
                WaveInfo = System.Convert.FromBase64String((string)element.Element("Wave") ?? string.Empty).ToList()
            };
        }
    }
}
