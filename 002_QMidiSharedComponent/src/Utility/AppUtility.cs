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
                    if (working == null) // There is no directory (Only full path of file is directory because a file path is set)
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
    }
}
