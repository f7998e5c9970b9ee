/*
 * Builds the NY6 group of the mapping dialog, with the same row structure as the NX1 group. It
 * derives from ViewModelBase, which builds on ObservableObject, and its title stays empty unless
 * assigned. Each row stands for one source pair, offers every target pair and has the first one
 * preselected.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Q_Midi.ViewModel
{
    public class Ny6EncodeAlgorithmMappingGroup : ViewModelBase, IEncodeAlgorithmMappingGroup
    {
        public Ny6EncodeAlgorithmMappingGroup()
        {
        }

        private bool _isSelected;
        private string _groupTitle = string.Empty;
        /// <summary>
        /// Starts true. The dialog model sets it to false when another family's group enables
        /// mapping.
        /// </summary>
        private bool _isEnabled = true;
        private ObservableCollection<EncodeAlgorithmMappingPair> _mappingPairs = new ObservableCollection<EncodeAlgorithmMappingPair>();

        public string GroupTitle
        {
            get { return _groupTitle; }
            set
            {
                if (_groupTitle == value) return;
                _groupTitle = value;
                RaisePropertyChanged("GroupTitle");
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Clears first, so repeated calls replace the rows. Example: originals "ADPCM5 + PCM" and
        /// "PCM + PCM" with choices "ADPCM + ADPCM" and "PCM + PCM" give two rows. Each row has its
        /// own collection of both choices, with "ADPCM + ADPCM" preselected.
        /// </summary>
        public void Initialize(List<String> originalPairs, List<String> mappingPairs)
        {
            _mappingPairs.Clear();

            foreach (String originalPair in originalPairs)
            {
                EncodeAlgorithmMappingPair mappingPair = new EncodeAlgorithmMappingPair();
                mappingPair.OriginalEncodeAlgorithmPair = originalPair;

                foreach (String pair in mappingPairs)
                {
                    mappingPair.MappingEncodeAlgorithmPairs.Add(pair);
                }
                // No choices means no preselection, and the row's target stays an empty string.
                if (mappingPair.MappingEncodeAlgorithmPairs.Count > 0)
                {
                    mappingPair.MappingEncodeAlgorithmPair = mappingPair.MappingEncodeAlgorithmPairs[0];
                }

                _mappingPairs.Add(mappingPair);
            }
        }

        public ObservableCollection<EncodeAlgorithmMappingPair> MappingPairs
        {
            get { return _mappingPairs; }
            set
            {
                if (_mappingPairs == value) return;
                _mappingPairs = value;
                RaisePropertyChanged("MappingPairs");
            }
        }
    }
}
