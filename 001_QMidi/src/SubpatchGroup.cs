/*
 * Holds a serializable, numbered and named group of Subpatch objects with a percussion flag, and
 * does no checking of these values.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi
{
    [Serializable]
    public class SubpatchGroup
    {
        #region Field

        private int _number;
        private bool _isPercussion;
        private string _name = string.Empty;
        private List<Subpatch> _subpatches = new List<Subpatch>();

        #endregion


        #region Ctor

        public SubpatchGroup()
        {
        }

        #endregion


        #region Property

        public int Number
        {
            get => _number;
            set => _number = value;
        }

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public bool IsPercussion
        {
            get => _isPercussion;
            set => _isPercussion = value;
        }

        /// <summary>
        /// Starts as an empty list. The setter swaps in another list, after which changes to the
        /// old list no longer reach this group.
        /// </summary>
        public List<Subpatch> Subpatches
        {
            get => _subpatches;
            set => _subpatches = value;
        }

        #endregion
    }
}
