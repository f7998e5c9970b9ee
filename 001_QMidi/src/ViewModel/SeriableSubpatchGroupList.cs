using System;
using System.Collections.Generic;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Patches (each a group of subpatches) copied from the instrument tree to the clipboard, with the IDB they
    /// were copied from.
    /// </summary>
    [Serializable]
    public class SeriableSubpatchGroupList : List<SubpatchGroup>
    {
        private string _idbFilePath = string.Empty;

        public string IdbFilePath
        {
            get => _idbFilePath;
            set => _idbFilePath = value;
        }
    }
}
