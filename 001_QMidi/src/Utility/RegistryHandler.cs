/*
 * Keeps the recently opened file list in per-user registry values whose names are a fixed prefix
 * plus a position, with position 0 as the newest. AddRecentFile first calls RemoveRecentFile to
 * drop any entry that matches regardless of case. It then reads what is left, puts the new path at
 * the front and passes the list to WriteRegistryPaths, which numbers every entry again.
 * GetRecentlyFiles reads through LoadRegistryPath and caps only the returned list at
 * maxNumberOfFiles; the stored values are not trimmed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows;

namespace Q_Midi.Utility
{
    public  static class RegistryHandler
    {
        /// <summary>
        /// Prefix that marks recent-file values; WriteRegistryPaths deletes and writes only values
        /// whose names start with it.
        /// </summary>
        private const string regEntryName = "rcp";
        private const string regPath = "Software\\Quaneno\\Q-Midi";
        private const int maxNumberOfFiles = 10;

        private static List<string> LoadRegistryPath()
        {
            //SoftWare区
            RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath);
            string[] valueNames = key.GetValueNames();
            List<string> paths = new List<string>();
            if (key != null)
            {
                for (int i = 0; i < valueNames.Length; i++)
                {
                    //真正储存路径的地方
                    if (valueNames[i].StartsWith(regEntryName))   //检查是否是真正存储路径的数据，减去其它类型的值
                    {
                        string path = key.GetValue(valueNames[i]).ToString();
                        if (!string.IsNullOrEmpty(path))
                        {
                            paths.Add(path);
                        }
                        else
                        {
                            // Reading has a side effect: a prefixed value that holds an empty
                            // string is deleted from the registry instead of being returned.
                            key.DeleteValue(valueNames[i]);
                        }
                    }
                }
            }
            key.Close();
            return paths;
        }

        private static void WriteRegistryPaths(List<string> paths)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath);
            if (key != null)
            {
                string[] valueNames = key.GetValueNames();
                for (int i = 0; i < valueNames.Length; i++)
                {
                    //真正储存路径的地方
                    if (valueNames[i].StartsWith(regEntryName))   //检查是否是真正存储路径的数据，减去其它类型的值
                    {
                        // Every prefixed value is removed before rewriting so that names left from
                        // a longer list do not survive; going from three entries to two deletes
                        // the stale third name.
                        key.DeleteValue(valueNames[i].ToString(), false);
                    }
                }

                for (int i = 0; i < paths.Count; i++)
                {
                    // Names follow list position, so paths[0], the newest, is stored under
                    // position 0.
                    key.SetValue(regEntryName+i.ToString(), paths[i]);
                }
                key.Close();
            }
        }

        /// <summary>
        /// 添加档案
        /// </summary>
        /// <param name="filePath">档案路径</param>
        public static void AddRecentFile(string filePath)
        {
            RemoveRecentFile(filePath);
            RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath);
            if (key != null)
            {
                string[] valueNames = key.GetValueNames();
                List<string> paths = new List<string>();
                //真正储存路径的地方
                for (int i = 0; i < valueNames.Length; i++)
                {
                    // Trace: with A stored at 0 and B at 1, adding B makes RemoveRecentFile leave
                    // only A, then the list becomes B, A and is written as B at 0 and A at 1.
                    if (valueNames[i].StartsWith(regEntryName))
                    {
                        paths.Add(key.GetValue(valueNames[i]).ToString());
                    }
                }
                paths.Insert(0, filePath);
                key.Close();
                WriteRegistryPaths(paths);
            }
        }
        /// <summary>
        /// 取得最近档案
        /// </summary>
        public static List<string> GetRecentlyFiles()
        {
            List<string> paths=LoadRegistryPath();
            if (paths.Count > maxNumberOfFiles)
            {        
                paths.RemoveRange(maxNumberOfFiles, paths.Count - maxNumberOfFiles);
            }
            return paths;
        }
        /// <summary>
        /// 移除档案
        /// </summary>
        /// <param name="filePath">档案路径</param>
        public static void RemoveRecentFile(string filePath)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath);
            if (key != null)
            {
                string[] valueNames = key.GetValueNames();
                List<string> paths = new List<string>();
                for (int i = 0; i < valueNames.Length; i++)
                {
                    if (!valueNames[i].StartsWith(regEntryName) && !string.IsNullOrEmpty(valueNames[i]))
                    {
                        continue;
                    }
                    // The compare ignores case, so paths that differ only in letter case count as
                    // one file; the unnamed default value, whose name is empty, is removed too.
                    if (string.Compare(key.GetValue(valueNames[i]).ToString(), filePath, true) == 0 || string.IsNullOrEmpty(valueNames[i]))
                    {
                        key.DeleteValue(valueNames[i]);
                    }
                    else
                    {
                        paths.Add(key.GetValue(valueNames[i]).ToString());
                    }
                }
                key.Close();
                WriteRegistryPaths(paths);
            }
        }
    }
}
