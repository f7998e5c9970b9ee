using System.Collections.ObjectModel;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Patch node of the instrument tree: its tag is an Instrument or a Percussion.
    /// </summary>
    public class PatchNode : CustomTreeNode
    {
        private ObservableCollection<SubpatchNode> _subpatchNodes = new ObservableCollection<SubpatchNode>();

        public PatchNode(string text, object tag)
            : base(text, tag)
        {
        }

        /// <summary>
        /// The subpatch nodes of the patch.
        /// </summary>
        public ObservableCollection<SubpatchNode> SubpatchNodes
        {
            get
            {
                return _subpatchNodes;
            }
        }
    }
}
