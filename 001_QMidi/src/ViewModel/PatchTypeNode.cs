using System.Collections.ObjectModel;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// "Instruments" or "Percussions" node of an IDB in the instrument tree: its tag is the
    /// IdbFile the node belongs to.
    /// </summary>
    public class PatchTypeNode : CustomTreeNode
    {
        private ObservableCollection<PatchNode> _patchNodes = new ObservableCollection<PatchNode>();

        public PatchTypeNode(string text, object tag)
            : base(text, tag)
        {
        }

        /// <summary>
        /// The patch nodes of this type.
        /// </summary>
        public ObservableCollection<PatchNode> PatchNodes
        {
            get
            {
                return _patchNodes;
            }
        }
    }
}
