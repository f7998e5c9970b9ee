// Stand-in for the maker's Nyquest.Tools.QCode.BuildService library: the Q-Code build service. The maker's build is not
// rebuilt; this one packs the script and the files it names into a .bin of its own form.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nyquest.Tools.QCode;

namespace Nyquest.Tools.QCode.BuildService
{
    public class QCodeBuildService
    {
        private const string SpiFileKey = "SPI0_File = ";

        public static QCodeBuildService GetInstance(IToolInfo toolInfo)
        {
            return new QCodeBuildService();
        }

        /// <summary>
        /// Builds the .qc script into &lt;script name&gt;.bin beside it (&lt;script name&gt;_Pack.bin for the body
        /// NX13FM54A): "QBIN", the file count, then the script and each file it names (the line after [Melody
        /// Database], the SPI0_File) as name, length and bytes. A named file that is missing is reported as a
        /// message, and nothing is built.
        /// </summary>
        public bool Build(QCodeCompilerInvokeParameter parameter)
        {
            string directory = Path.GetDirectoryName(parameter.QcFilePath);
            List<string> lines = File.ReadAllLines(parameter.QcFilePath).Select(l => l.Trim()).ToList();
            List<string> files = new List<string> { parameter.QcFilePath };
            int database = lines.IndexOf("[Melody Database]");
            if (database >= 0 && database + 1 < lines.Count)
            {
                files.Add(Path.Combine(directory, lines[database + 1]));
            }
            files.AddRange(lines.Where(l => l.StartsWith(SpiFileKey)).Select(l => Path.Combine(directory, l.Substring(SpiFileKey.Length))));
            string missing = files.FirstOrDefault(f => !File.Exists(f));
            if (missing != null)
            {
                parameter.ReportMessage(Path.GetFileName(missing) + " is not found.");
                return false;
            }

            string binName = Path.GetFileNameWithoutExtension(parameter.QcFilePath) + (lines.Contains("ICBody = NX13FM54A") ? "_Pack" : string.Empty) + ".bin";
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(directory, binName)), Encoding.UTF8))
            {
                writer.Write(Encoding.ASCII.GetBytes("QBIN"));
                writer.Write(files.Count);
                for (int i = 0; i < files.Count; i++)
                {
                    byte[] data = File.ReadAllBytes(files[i]);
                    writer.Write(Path.GetFileName(files[i]));
                    writer.Write(data.Length);
                    writer.Write(data);
                    parameter.ReportProgress((i + 1) * 100 / files.Count);
                }
            }
            return true;
        }

        /// <summary>
        /// Ends the service (there is none running).
        /// </summary>
        public void Shutdown()
        {
        }
    }
}
