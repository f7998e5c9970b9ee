using System.Collections.ObjectModel;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// IDB node of the instrument tree: its tag is the IdbFile.
    /// </summary>
    public class IdbNode : CustomTreeNode
    {
        private ObservableCollection<PatchTypeNode> _patchTypeNodes = new ObservableCollection<PatchTypeNode>();

        public IdbNode(string text, object tag)
            : base(text, tag)
        {
        }

        /// <summary>
        /// The "Instruments" and "Percussions" nodes.
        /// </summary>
        public ObservableCollection<PatchTypeNode> PatchTypeNodes
        {
            get
            {
                return _patchTypeNodes;
            }
        }
    }
}
