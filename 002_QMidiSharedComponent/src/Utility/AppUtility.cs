using System;
using System.Linq;
using System.Text.RegularExpressions;
using Nyquest.Core;
using System.Reflection;
using System.IO;

namespace Q_Midi.SharedComponent.Utility
{
    /// <summary>
    /// Utility for common processing.
    /// </summary>
    public static class AppUtility
    {
        /// <summary>
        /// Checks if contains Chinese.
        /// </summary>
        public static bool ContainChinese(string input)
        {
            var pattern = "[一-龻]";
            return Regex.IsMatch(input, pattern);
        }

        /// <summary>
        /// Checks IDB file name by checking characters.
        /// (alphabet, numbric, "-" and "_")
        /// </summary>
        public static bool CheckIdbFileName(string fileName)
        {
            Regex r = new Regex("^[a-zA-Z0-9-_]*$");
            bool ret = r.IsMatch(fileName);
            return ret;
        }

        /// <summary>
        /// File name check using Invalid File Name Characters, [\\/:*?"<>|],
        /// </summary>
        public static bool ContainsInvalidFileNameChars(string fileName)
        {
            bool result = false;
            char[] ca = Path.GetInvalidFileNameChars();
            foreach (var c in fileName)
            {
                foreach (char invalidChar in ca)
                {
                    if (c == invalidChar)
                    {
                        result = true;
                        break;
                    }
                }

                if (result == true)
                    break;
            }
            return result;
        }

        /// <summary>
        /// File path check using Invalid Path Characters, [ | < >],
        /// </summary>
        public static bool ContainsInvalidPathChars(string filePath)
        {
            bool result = false;
            char[] ca = Path.GetInvalidPathChars();
            foreach (var c in filePath)
            {
                foreach (char invalidChar in ca)
                {
                    if (c == invalidChar)
                    {
                        result = true;
                        break;
                    }
                }

                if (result == true)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Checks the valid length for file path
        /// </summary>
        public static bool IsValidFilePathLength(string filePath)
        {
            bool ret = true;

            // Path of full files under configured path must be less than 260
            if (filePath.Length >= 260)
            {
                ret = false;
            }
            else
            {
                string working = filePath;
                // Check the path contains too long directory name
                while (working != null)
                {
                    working = Path.GetDirectoryName(working);
                    if (string.IsNullOrEmpty(working)) // There is no directory (Only full path of file is directory because a file path is set)
                        break;
                    if (Path.GetFileName(working).Length >= 248)
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets product name from NyquestProductNameAttribute.
        /// </summary>
        public static string GetProductName()
        {
            try
            {
                string result = string.Empty;
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                if (assembly == null)
                    return result;
                object[] customAttributes = assembly.GetCustomAttributes(typeof(NyquestProductNameAttribute), true);
                if (customAttributes.Length > 0)
                {
                    NyquestProductNameAttribute n = customAttributes.FirstOrDefault() as NyquestProductNameAttribute;
                    if (n != null)
                    {
                        var splitted = n.ProductShortName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splitted.Length > 0)
                            result = splitted[0];
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                string exMsg = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the full path of the running executable.
        /// </summary>
        public static string GetExePath()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return Path.GetFullPath(assembly.Location);
        }

        /// <summary>
        /// Gets the directory of the running executable.
        /// </summary>
        public static string GetExeDirectory()
        {
            return Path.GetDirectoryName(GetExePath()) ?? string.Empty;
        }

        /// <summary>
        /// Gets a new, not yet created, temporary directory path; the caller creates and deletes it.
        /// </summary>
        public static string GetTempDirectory()
        {
            return Path.Combine(Path.GetTempPath(), "Q_Midi", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Checks if the program runs as the portable version, i.e. not from an installed (Program Files) directory.
        /// </summary>
        public static bool IsPortableVersion()
        {
            string exeDirectory = GetExeDirectory();
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string programFiles = Environment.GetFolderPath(folder);
                if (programFiles != string.Empty && exeDirectory.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the wav file name of a subpatch by checking characters.
        /// (alphabet, numbric, "-" and "_")
        /// </summary>
        public static bool CheckSubpatchWavFileName(string fileName)
        {
            return CheckIdbFileName(fileName);
        }

        /// <summary>
        /// Appends a message with its time to the log file beside the executable (temp directory if that fails).
        /// </summary>
        public static void CreateLogFile(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine;
            try
            {
                File.AppendAllText(Path.Combine(GetExeDirectory(), "Q_Midi.log"), line);
            }
            catch (Exception)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "Q_Midi.log"), line);
            }
        }
    }
}
