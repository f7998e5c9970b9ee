/*
 * Reads, replaces and merges entries in the running WPF application's resource dictionary. Adding
 * a merged dictionary first removes any merged dictionary with the same source path, so re-adding
 * a file replaces it rather than stacking a duplicate. Every method except the path-based removal
 * catches and discards exceptions, returning null or doing nothing on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace QMelody.Ui.Utils
{
    internal static class ResourceHelp
    {
        public static T GetResourceValue<T>(this object key) where T : class
        {
            try
            {
                // The key is looked up by its string form. A missing resource or one of another
                // type gives null through the as cast.
                object value = Application.Current.TryFindResource(key.ToString());
                return value as T;
            }
            catch (Exception e)
            {
                string msg = e.Message;
                return null;
            }
        }

        public static void SetResourceValue(object key, object value)
        {
            try
            {
                ResourceDictionary rd = Application.Current.Resources;
                // ResourceDictionary.Add rejects an existing key, so the old entry is removed
                // first, which makes this an add-or-replace.
                if (rd.Contains(key))
                {
                    rd.Remove(key);
                }
                rd.Add(key, value);
            }
            catch (Exception e)
            {
                string msg = e.Message;
            }
        }

        public static void AddResourceDictionary(Uri resource)
        {
            try
            {
                // Setting Source loads the XAML at that URI. An unreadable URI fails here and is
                // silently ignored.
                AddResourceDictionary(new ResourceDictionary { Source = resource });
            }
            catch (Exception e)
            {
                string msg = e.Message;
            }
        }

        public static void AddResourceDictionary(ResourceDictionary resource)
        {
            try
            {
                ResourceDictionary newSource = resource;
                ResourceDictionary merged = Application.Current.Resources;
                // Removal is by source path, so a dictionary without a Source is appended on every
                // call. For example, adding "Themes/Dark.xaml" twice leaves one copy at the end,
                // where its keys win over earlier merged dictionaries.
                RemoveMergedResource(new List<ResourceDictionary> { newSource });
                merged.MergedDictionaries.Add(newSource);
            }
            catch (Exception e)
            {
                string msg = e.Message;
            }
        }

        public static void RemoveMergedResource(List<ResourceDictionary> items)
        {
            try
            {
                List<ResourceDictionary> resources = items;
                List<string> sources = new List<string>();
                foreach (ResourceDictionary rd in resources)
                {
                    // Dictionaries without a source path are skipped, since matching compares
                    // paths only.
                    string path = rd.Source?.OriginalString;
                    if (!string.IsNullOrEmpty(path))
                    {
                        sources.Add(path);
                    }
                }
                RemoveMergedResource(sources);
            }
            catch (Exception e)
            {
                string msg = e.Message;
            }
        }

        public static void RemoveMergedResource(List<string> sourcePaths)
        {
            if (sourcePaths == null) return;
            if (sourcePaths.Count <= 0) return;

            List<int> indexs = new List<int>();
            foreach (ResourceDictionary rd in Application.Current.Resources.MergedDictionaries)
            {
                foreach (string path in sourcePaths)
                {
                    if (rd.Source?.OriginalString == path)
                    {
                        // Indices are gathered first because removing items while enumerating
                        // MergedDictionaries would throw.
                        indexs.Add(Application.Current.Resources.MergedDictionaries.IndexOf(rd));
                    }
                }
            }
            // Removing from the highest index down keeps the lower indices valid. For example,
            // [1,3] becomes [3,1]. Removing 1 first would shift the item at 3 down to 2.
            indexs.Reverse();
            foreach (int index in indexs)
            {
                Application.Current.Resources.MergedDictionaries.RemoveAt(index);
            }
        }
    }
}
