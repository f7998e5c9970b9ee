/*
 * Reads and writes .spr project files, which are INI-style text. Write emits a [ProjectInFo]
 * section with tool name, version, path and IC body, then [AudioPath], [EnvPath] and [IDBPath]
 * sections whose keys are numbered from 0. Read goes through the Windows GetPrivateProfileString
 * API. It first requires the tool name and version to match this class, then maps the body string
 * to an IcSeries, then gathers each numbered path list up to its first missing key. Failures are
 * reported through the message callback and returned as false or null instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QMelody.Ui.Enum;
using System.Runtime.InteropServices;

namespace QMelody.Ui.File.SprProject
{
    public class SprFile : IFile
    {
        /// <summary>spr connect to 使用するプロジェクトタイプを指定する</summary>
        private const string ToolName = "Q-Studio";

        /// <summary>
        /// Source of the version tag that is written to files and required when reading them; 1.0
        /// formats as "V100".
        /// </summary>
        public System.Version Version { get; } = new Version(1, 0);

        /// <summary>
        /// Win32 INI lookup: copies the value of key in section from filePath into retVal, at most
        /// size characters, or def when the key is absent.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern ulong GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);


        /// <summary>
        /// Returns a filled SprFileInfo, or null after sending the reason to message.
        /// </summary>
        public IFileInfo Read(Action<string> message, string path)
        {
            return ReadSprFile(message, path);
        }

        /// <summary>
        /// Accepts only SprFileInfo; any other type, including null, gets an error message and
        /// false.
        /// </summary>
        public bool Write(Action<string> message, IFileInfo fileInfo)
        {
            if (fileInfo is SprFileInfo d)
            {
                return WriterSprFile(message, d);
            }
            else
            {
                message.Invoke("fileInfo type error!");
                return false;
            }
        }

        private bool WriterSprFile(Action<string> message, SprFileInfo fileInfo)
        {
            try
            {
                if (fileInfo is not SprFileInfo info)
                {
                    message.Invoke("fileInfo type error!");
                    return false;
                }

                var filePath = info.FilePath;
                // The enum-to-string overload returns an empty string for any series other than
                // Ny5A and Ny5B5C, so such projects are rejected before the file is created.
                var icBody = ConvertToIcSeries(info.IcSeries);
                if (string.IsNullOrEmpty(icBody))
                {
                    message.Invoke($"{info.IcSeries} is not support!");
                    return false;
                }

                // Version.Minor is padded to two digits, so 1.0 gives "V100"; ReadSprFile builds
                // the same string to compare against.
                var toolVersion = $"V{Version.Major}{Version.Minor:00}";

                // FileMode.Create replaces any existing file; the using declaration flushes and
                // closes the writer when the method returns, including after an exception.
                using var sw = new StreamWriter(
                    new FileStream(filePath, FileMode.Create), Encoding.UTF8);

                sw.WriteLine("[ProjectInFo]");
                sw.WriteLine($"Tool Name = {ToolName}");
                sw.WriteLine($"Tool Version = {toolVersion}");
                sw.WriteLine($"ProjectPath = {filePath}");
                sw.WriteLine($"Tool Body = {icBody}");
                sw.WriteLine(sw.NewLine);

                sw.WriteLine($"[AudioPath]");
                var audioList = info.AudioList;
                // Keys run AudioPath0, AudioPath1 and so on without gaps, because the reader stops
                // at the first index it cannot find.
                for (var i = 0; i < audioList.Count; i++)
                {
                    sw.WriteLine($"AudioPath{i} = {audioList[i]}");
                }

                sw.Write(sw.NewLine);

                sw.WriteLine("[EnvPath]");
                var envList = info.EnvelopeList;
                for (var i = 0; i < envList.Count; i++)
                {
                    sw.WriteLine($"EnvPath{i} = {envList[i]}");
                }

                sw.Write(sw.NewLine);

                sw.WriteLine("[IDBPath]");
                var idbList = info.IdbList;
                for (var i = 0; i < idbList.Count; i++)
                {
                    sw.WriteLine($"IDBPath{i} = {idbList[i]}");
                }

                sw.Write(sw.NewLine);

                return true;
            }
            catch (Exception e)
            {
                var error = e.Message;
                message.Invoke(error);
                return false;
            }
        }


        /// <summary>
        /// Checks run in order: tool name and version, then IC body, then the three path lists; any
        /// failed check ends the read with null.
        /// </summary>
        private SprFileInfo ReadSprFile(Action<string> message, string filePath)
        {
            var path = filePath;
            try
            {
                var toolVersion = $"V{Version.Major}{Version.Minor:00}";
                var toolName = ToolName;

                // 2048 is the buffer size in characters passed to the API, so longer values come
                // back cut to fit.
                if (!IsSupportProject(path, 2048, toolName, toolVersion))
                {
                    message.Invoke($"{path} is not support!");
                    return null;
                }

                // Null when the Tool Body key is missing or blank, or names an unrecognized
                // series.
                var icBody = GetIcBody(path, 2048);
                if (icBody == null)
                {
                    message.Invoke($"{path} is not support!");
                    return null;
                }

                var audioList = GetFilePathList(path, 2048, "AudioPath");
                var envelopeList = GetFilePathList(path, 2048, "EnvPath");
                var idbList = GetFilePathList(path, 2048, "IDBPath");

                var info = new SprFileInfo()
                {
                    IcSeries = icBody.Value,
                    AudioList = audioList,
                    EnvelopeList = envelopeList,
                    IdbList = idbList,
                };
                return info;
            }
            catch (Exception e)
            {
                var error = e.Message;
                message.Invoke(error);
                return null;
            }
        }

        private IcSeries? GetIcBody(string filePath, int bufferSize)
        {
            const string section = "ProjectInfo";

            var nBufferSize = bufferSize;
            var buffer = new StringBuilder(nBufferSize);
            if (GetProfilerValue(filePath, section, "Tool Body", ref buffer, nBufferSize) > 0)
            {
                return ConvertToIcSeries(buffer.ToString());
            }

            return null;
        }


        /// <summary>
        /// Reads keys tagName0, tagName1, ... from the section named tagName and stops at the first
        /// one that is missing or empty. For example, with AudioPath0 and AudioPath1 set and no
        /// AudioPath2, three lookups run and two paths are returned. An empty list results when
        /// index 0 is absent.
        /// </summary>
        private List<string> GetFilePathList(string filePath, int bufferSize, string tagName)
        {
            var pathList = new List<string>();

            var nBufferSize = bufferSize;
            var buffer = new StringBuilder(nBufferSize);

            var i = 0;
            string fullPath = string.Empty;
            do
            {
                try
                {
                    // Cleared before each lookup so that a missing value or a caught exception
                    // leaves it empty and ends the loop.
                    fullPath = string.Empty;
                    var result =
                        GetProfilerValue(filePath, tagName, $"{tagName}{i}", ref buffer, nBufferSize);
                    i++;

                    if (result > 0)
                    {
                        fullPath = buffer.ToString();
                        pathList.Add(fullPath);
                    }
                }
                catch (Exception e)
                {
                    var error = e.Message;
                }
            } while (string.IsNullOrEmpty(fullPath) == false);


            return pathList;
        }


        private IcSeries? ConvertToIcSeries(string value)
        {
            // Matching ignores case through ToUpper, so "ny5a" gives Ny5A; any other text gives
            // null.
            return value.ToUpper() switch
            {
                "NY5A" => IcSeries.Ny5A,
                "NY5B/5C" => IcSeries.Ny5B5C,
                _ => null
            };
        }
        /// <summary>
        /// Inverse of the string overload; unmapped values give an empty string, which
        /// WriterSprFile treats as unsupported.
        /// </summary>
        private string ConvertToIcSeries(IcSeries value)
        {
            return value switch
            {
                IcSeries.Ny5A => "NY5A",
                IcSeries.Ny5B5C => "NY5B/5C",
                _ => string.Empty
            };
        }

        /// <summary>.sprファイルのbody,versionが現在使用しているプロジェクト用であることを確認する</summary>
        private bool IsSupportProject(string filePath, int bufferSize, string toolName, string version)
        {
            const string section = "ProjectInfo";

            var path = filePath;
            var nBufferSize = bufferSize;
            try
            {
                var toolBuffer = new StringBuilder(nBufferSize);
                // Both keys must be present and equal the expected text ignoring case; one buffer
                // serves both reads because GetProfilerValue clears it before each read.
                if (GetProfilerValue(path, section, "Tool Name", ref toolBuffer, nBufferSize) <= 0 ||
                    string.Equals(toolBuffer.ToString(), toolName, StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    return false;
                }

                if (GetProfilerValue(path, section, "Tool Version", ref toolBuffer, nBufferSize) <= 0 ||
                    string.Equals(toolBuffer.ToString(), version, StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception during the lookups counts as an unsupported project.
                var error = e.Message;
                return false;
            }
        }


        /// <summary>
        /// Clears the buffer, reads the key with an empty default, trims surrounding whitespace and
        /// returns the trimmed length. Callers treat 0 as missing, since an absent key, an empty
        /// value and a whitespace-only value all yield 0.
        /// </summary>
        private ulong GetProfilerValue(string filePath, string strSection, string strKey,
            ref StringBuilder strBuffer, int nBufferSize)
        {
            strBuffer.Remove(0, strBuffer.Length);

            GetPrivateProfileString(strSection, strKey, "", strBuffer, nBufferSize, filePath);
            var strTemp = strBuffer.ToString();

            strBuffer.Remove(0, strBuffer.Length);
            strBuffer.Insert(0, strTemp.Trim());

            return (ulong)(strBuffer.Length);
        }
    }
}
