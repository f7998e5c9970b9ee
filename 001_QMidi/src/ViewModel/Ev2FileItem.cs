/*
 * Wraps one EnvFile for binding, re-exposing its path and node list and deriving a duration from
 * the first and last node positions. Assigning EnvFile moves the change subscription from the old
 * file to the new one, and EnvFile_PropertyChanged relays the file's notifications under this
 * item's own property names. The size-changed command re-raises EnvNodes so bound views redraw
 * when their element is resized. With no file assigned, reads fall back to empty values and writes
 * are ignored.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Q_Midi.ViewModel
{
    public class Ev2FileItem : ObservableObject
    {
        public Ev2FileItem()
        {
            
        }
        private EnvFile _envFile;
        /// <summary>
        /// Created on first read of SizeChangedCommand, so every later read returns this same
        /// instance.
        /// </summary>
        private RelayCommand<SizeChangedEventArgs> _sizechanged;
        public RelayCommand<SizeChangedEventArgs> SizeChangedCommand
        {
            get
            {
                if (_sizechanged == null)
                    _sizechanged = new RelayCommand<SizeChangedEventArgs>(ExecuteSizeChanged);
                return _sizechanged;
            }
        }
        public EnvFile EnvFile
        {
            get
            {
                return _envFile;
            }
            set
            {
                // The old file is unhooked before the swap so it stops raising notifications
                // through this item and a file assigned twice does not get a second handler.
                if (_envFile != null)
                {
                    _envFile.PropertyChanged -= EnvFile_PropertyChanged;
                }
                _envFile = value;
                if (_envFile != null)
                {
                    _envFile.PropertyChanged += EnvFile_PropertyChanged;
                }
                // Only "EnvFile" is raised here, not FilePath, EnvNodes or Duration, even though
                // all of them now read from the new file.
                RaisePropertyChanged("EnvFile");
            }
        }
        public string FilePath
        {
            get
            {
                if (_envFile != null)
                {
                    return _envFile.FilePath;
                }
                // With no file, bindings get an empty string rather than null; the setter below
                // drops the value in that case.
                return string.Empty;
            }

            set
            {
                if (_envFile != null)
                {
                    if (_envFile.FilePath != value)
                    {
                        _envFile.FilePath = value;
                        RaisePropertyChanged("FilePath");
                    }
                }
            }
        }
        public List<INode> EnvNodes
        {
            get
            {
                if (_envFile != null)
                {
                    return _envFile.EnvNodes;
                }
                // Unlike FilePath, this returns null when no file is assigned, so callers must
                // check before iterating.
                return null;
            }
            set
            {
                if (_envFile != null)
                {
                    if (_envFile.EnvNodes != value)
                    {
                        _envFile.EnvNodes = value;
                        RaisePropertyChanged("EnvNodes");
                    }
                }
            }
        }

        /// <summary>
        /// Span from the first to the last node's Abscissa, with list order taken as given: nodes
        /// at 0.5, 1.2 and 3.0 give 3.0 - 0.5 = 2.5. Fewer than two nodes, or no file, gives 0.
        /// </summary>
        public double Duration
        {
            get
            {
                if (_envFile != null)
                {
                    if (_envFile.EnvNodes.Count >= 2)
                    {
                        INode node0 = _envFile.EnvNodes[0];
                        INode node1 = _envFile.EnvNodes[_envFile.EnvNodes.Count - 1];
                        return node1.Abscissa - node0.Abscissa;
                    }
                }
                return 0;
            }
        }
        /// <summary>
        /// The event args are not read; resizing only re-raises EnvNodes, and only when at least
        /// two nodes exist, so views bound to the nodes recompute their layout.
        /// </summary>
        private void ExecuteSizeChanged(SizeChangedEventArgs e)
        {
            if (_envFile != null)
            {
                if (_envFile.EnvNodes.Count >= 2)
                {
                    RaisePropertyChanged("EnvNodes");
                }
            }
        }
        private void EnvFile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Both file-name changes map to this item's single FilePath property.
                case "FilePath":
                case "FileName":
                    {
                        RaisePropertyChanged("FilePath");
                        return;
                    }

                // Duration depends on the node list, so either name raises both EnvNodes and
                // Duration; property names not listed here are ignored.
                case "Duration":
                case "EnvNodes":
                    {
                        RaisePropertyChanged("EnvNodes");
                        RaisePropertyChanged("Duration");
                        return;
                    }
            }
        }
    }
}
