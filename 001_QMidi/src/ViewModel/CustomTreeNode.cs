using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Node of the instrument tree: the text it shows, the object it stands for (its tag) and
    /// its focus and selection.
    /// </summary>
    public abstract class CustomTreeNode : ObservableObject, ICustomTreeNode
    {
        private string _text = string.Empty;
        private object _tag;
        private bool _focused;
        private bool _selected;

        protected CustomTreeNode(string text, object tag)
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
        }

        /// <summary>
        /// The object the node stands for.
        /// </summary>
        public object Tag
        {
            get
            {
                return _tag;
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
    }
}
