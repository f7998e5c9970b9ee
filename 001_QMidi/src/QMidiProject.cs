/*
 * Holds an open project's in-memory state in QMidiProject: lists of mid, pack, env, ins and idb
 * files, convert and demo settings, an export folder, and a dirty flag whose changes are announced
 * through IsDirtyChanged. ProjectData is a serializable record of file paths, settings and a
 * tool-info string.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System;
namespace Q_Midi
{
    public class QMidiProject
    {

        public event EventHandler IsDirtyChanged;

        public List<MidFile> MidFiles { get; set; } = new List<MidFile>();
        public List<MidPackFile> MidPackFiles { get; set; } = new List<MidPackFile>();

        public List<EnvFile> EnvFiles { get; set; } = new List<EnvFile>();

        public List<WavFile> InsFiles { get; set; } = new List<WavFile>();

        private bool isDirty = false;
        public QMidiProject(string path)
        {
            FilePath = path;
            ConvertSettings = new ConvertDataSetting();
            DemoSettings = new DemoSettings();
            IdbFiles = new List<IdbFile>();
            MidFiles = new List<MidFile>();
            // The export folder defaults to the project file's folder. For example, a path of
            // C:\Work\song.qmp gives C:\Work.
            ExportDirectory = System.IO.Path.GetDirectoryName(path);
        }

        public bool IsDirty
        {
            get
            {
                return isDirty;
            }
            set
            {
                // Returns early on an unchanged value, so IsDirtyChanged fires once per real
                // transition and passes null as its event args.
                if (isDirty == value)
                {
                    return;
                }
                isDirty = value;
                IsDirtyChanged?.Invoke(this, null);
            }
        }

        public string FilePath { get; set; }
        public ConvertDataSetting ConvertSettings { get; set; }

        public DemoSettings DemoSettings { get; set; }

        public string ExportDirectory { get; set; }
        public List<IdbFile> IdbFiles { get; set; }

        public IdbFile CurrentIdbFile { get; set; }

    }

    [System.Serializable]
    public class ProjectData
    {
        public ProjectData()
        {
            // Each new instance starts with this fixed tab-separated tool string.
            ToolInfo = "Q-MIDI4.60\t250904\t00";
            IdbFiles = new List<string>();
            MidiFile = new List<string>();
            DataSetting = new ConvertDataSetting();
        }

        public string ToolInfo { get; set; }

        public string IdbFile { get; set; }

        public List<string> IdbFiles { get; set; }

        public List<string> MidiFile { get; set; }

        public ConvertDataSetting DataSetting { get; set; }
    }
}
