using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Patch node of the instrument tree: its tag is an Instrument or a Percussion.
    /// </summary>
    public class PatchNode : ObservableObject, ICustomTreeNode
    {
        private string _text = string.Empty;
        private object _tag;
        private bool _focused;
        private bool _selected;
        private ObservableCollection<SubpatchNode> _subpatchNodes = new ObservableCollection<SubpatchNode>();

        public PatchNode()
        {
        }

        public PatchNode(string text, object tag)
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
        /// The Instrument or Percussion.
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
