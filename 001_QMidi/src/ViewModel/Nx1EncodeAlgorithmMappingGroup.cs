/*
 * Builds the NX1 group of the mapping dialog: a titled list of rows that can be selected and
 * enabled, one row per source pair of encoding methods. Initialize rebuilds the rows from the
 * given source pairs, offers every target pair to each row, and preselects the first. The dialog
 * model sets IsSelected on the first group and turns IsEnabled off when another family's group
 * enables mapping.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace Q_Midi.ViewModel
{
    public class Nx1EncodeAlgorithmMappingGroup : ObservableObject, IEncodeAlgorithmMappingGroup
    {
        public Nx1EncodeAlgorithmMappingGroup()
        {
            // The only group class that sets its own title; the other groups keep an empty title
            // unless one is assigned.
            _groupTitle = "NX1";
        }

        private bool _isSelected;
        private string _groupTitle = string.Empty;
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
        /// Clears the rows first, so a second call replaces them instead of appending. Each row
        /// gets its own choice collection holding the same strings, in the given order. Example:
        /// nine NX1 source pairs with an NY7 target give nine rows, each offering four choices with
        /// "ADPCM + ADPCM" preselected.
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
                // When mappingPairs is empty, the row keeps an empty selection.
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
