using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// "Instruments" or "Percussions" node of an IDB in the instrument tree.
    /// </summary>
    public class PatchTypeNode : ObservableObject, ICustomTreeNode
    {
        private string _text = string.Empty;
        private object _tag;
        private bool _focused;
        private bool _selected;
        private ObservableCollection<PatchNode> _patchNodes = new ObservableCollection<PatchNode>();

        public PatchTypeNode()
        {
        }

        public PatchTypeNode(string text, object tag)
        {
            _text = text;
            _tag = tag;
        }

        /// <summary>
        /// Text shown in the tree.
        /// </summary>
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                if (_text == value)
                {
                    return;
                }
                _text = value;
                RaisePropertyChanged("Text");
            }
        }

        /// <summary>
        /// The IdbFile the node belongs to.
        /// </summary>
        public object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                if (_tag == value)
                {
                    return;
                }
                _tag = value;
                RaisePropertyChanged("Tag");
            }
        }

        public bool Focused
        {
            get
            {
                return _focused;
            }
            set
            {
                if (_focused == value)
                {
                    return;
                }
                _focused = value;
                RaisePropertyChanged("Focused");
            }
        }

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                if (_selected == value)
                {
                    return;
                }
                _selected = value;
                RaisePropertyChanged("Selected");
            }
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
