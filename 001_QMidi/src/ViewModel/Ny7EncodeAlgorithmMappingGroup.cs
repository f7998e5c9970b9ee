/*
 * Builds the NY7 group of the mapping dialog: a selectable, enableable list of rows, one per
 * source pair of encoding methods, each offering every target pair. The dialog model calls
 * Initialize, subscribes to this group's changes, and disables the NX1 and NY6 groups when it
 * reports EnableMapping as true. Its title stays empty unless assigned.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Q_Midi.ViewModel
{
    public class Ny7EncodeAlgorithmMappingGroup : ObservableObject, IEncodeAlgorithmMappingGroup
    {
        public Ny7EncodeAlgorithmMappingGroup()
        {
        }

        private bool _isSelected;
        private string _groupTitle = string.Empty;
        private bool _isEnabled = true;
        /// <summary>
        /// Rows are added only through Initialize. Assigning through the setter raises MappingPairs
        /// only for a new instance.
        /// </summary>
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
        /// Clears first, then builds one row per original pair, with the outer loop order kept.
        /// Example: an NY7 source with an NX1 target gives four rows, "ADPCM + ADPCM" through "PCM
        /// + PCM". Each row offers nine choices, with "ADPCM5 + ADPCM5" preselected.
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
                // When there are no choices, the row's target keeps its initial empty string.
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
