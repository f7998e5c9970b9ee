/*
 * Backs a dialog for converting encode algorithms from a current IC series to a target IC series.
 * Setting TargetIcSeries refills the list of target algorithm names the slot choices draw from,
 * and both series setters recompute which of the two tail group boxes are shown. The six
 * EncodeAlgorithm slot strings hold the user's choices. When OK runs, those choices are turned
 * into head and tail dictionaries that map each source algorithm to a target algorithm, and then
 * the passed window is closed with a true DialogResult. Callers read the mappings through
 * HeadMappingDictionary and TailMappingDictionary after the dialog returns.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows;

namespace Q_Midi.ViewModel
{
    public class EncodeAlgorithmConvertViewModel : ViewModelBase
    {
        /// <summary>
        /// Both series start as NY7, so until a setter runs, the mapping for a same-series pair
        /// leaves both dictionaries empty.
        /// </summary>
        IcSeries _currentIcSeries = IcSeries.NY7;
        IcSeries _targetIcSeries = IcSeries.NY7;
        /// <summary>
        /// Options offered for the slots. It stays empty until TargetIcSeries is first set, because
        /// the constructor adds no items.
        /// </summary>
        ObservableCollection<string> _encodeAlgorithms;
        /// <summary>
        /// Slot choices are stored as display strings and only turned into EncodeAlgorithm values
        /// when OK builds the mappings. Each slot defaults to "PCM".
        /// </summary>
        string _encodeAlgorithm1 = "PCM";
        string _encodeAlgorithm2 = "PCM";
        string _encodeAlgorithm3 = "PCM";
        string _encodeAlgorithm4 = "PCM";
        string _encodeAlgorithm5 = "PCM";
        string _encodeAlgorithm6 = "PCM";
        ObservableCollection<Point> _arrowPoints = new ObservableCollection<Point> { };
        bool _ny6TailGroupBoxIsVisible = true;
        bool _nxpTailGroupBoxIsVisible = true;
        /// <summary>
        /// Head and tail mappings from source algorithm to chosen target algorithm. They are filled
        /// only by GenerateEncodeAlgorithmMappingDictionary, and keys within each are distinct per
        /// branch.
        /// </summary>
        Dictionary<EncodeAlgorithm, EncodeAlgorithm> _headDic = new Dictionary<EncodeAlgorithm, EncodeAlgorithm> { };
        Dictionary<EncodeAlgorithm, EncodeAlgorithm> _tailDic = new Dictionary<EncodeAlgorithm, EncodeAlgorithm> { };

        public EncodeAlgorithmConvertViewModel()
        {
            _encodeAlgorithms = new ObservableCollection<string> { };
        }

        #region relay command

        private RelayCommand<Window> _ok;

        /// <summary>
        /// Created lazily on first access and then reused. The command parameter is the dialog
        /// window to close.
        /// </summary>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }


        private RelayCommand<Window> _cancel;

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }
        #endregion

        #region property

        /// <summary>
        /// Changing the source series only recomputes tail visibility. It does not rebuild
        /// EncodeAlgorithms, because that list depends only on the target.
        /// </summary>
        public IcSeries CurrentIcSeries
        {
            get
            {
                return _currentIcSeries;
            }
            set
            {
                _currentIcSeries = value;
                RaisePropertyChanged(nameof(CurrentIcSeries));
                RefreshTailGroupBoxIsVisible();
            }
        }

        /// <summary>
        /// There is no equality check, so assigning the same value still clears and refills
        /// EncodeAlgorithms. The list is rebuilt before TargetIcSeries change is raised, so
        /// bindings that react to that change already see the new options.
        /// </summary>
        public IcSeries TargetIcSeries
        {
            get
            {
                return _targetIcSeries;
            }
            set
            {
                _targetIcSeries = value;
                GenerateTargetIcSeriesItems();
                RaisePropertyChanged(nameof(TargetIcSeries));
                RefreshTailGroupBoxIsVisible();
            }
        }

        public ObservableCollection<string> EncodeAlgorithms
        {
            get
            {
                return _encodeAlgorithms;
            }
            set
            {
                // Notification is raised only when a different collection instance is assigned.
                // Changes inside the same instance reach the UI through the collection's own
                // change events.
                if (_encodeAlgorithms == value)
                {
                    return;
                }
                _encodeAlgorithms = value;
                RaisePropertyChanged(nameof(EncodeAlgorithms));
            }
        }
        public string EncodeAlgorithm1
        {
            get
            {
                return _encodeAlgorithm1;
            }
            set
            {
                // Strings compare by value here, so reselecting the same entry raises no change
                // notification. The other five slot setters follow the same pattern.
                if (_encodeAlgorithm1 == value)
                {
                    return;
                }
                _encodeAlgorithm1 = value;
                RaisePropertyChanged(nameof(EncodeAlgorithm1));
            }
        }

        public string EncodeAlgorithm2
        {
            get
            {
                return _encodeAlgorithm2;
            }
            set
            {
                if (_encodeAlgorithm2 == value)
                {
                    return;
                }
                _encodeAlgorithm2 = value;
                RaisePropertyChanged(nameof(EncodeAlgorithm2));
            }
        }

        public string EncodeAlgorithm3
        {
            get
            {
                return _encodeAlgorithm3;
            }
            set
            {
                if (_encodeAlgorithm3 == value)
                {
                    return;
                }
                _encodeAlgorithm3 = value;
                RaisePropertyChanged(nameof(EncodeAlgorithm3));
            }
        }

        public string EncodeAlgorithm4
        {
            get
            {
                return _encodeAlgorithm4;
            }
            set
            {
                if (_encodeAlgorithm4 == value)
                {
                    return;
                }
                _encodeAlgorithm4 = value;
                RaisePropertyChanged(nameof(EncodeAlgorithm4));
            }
        }

        public string EncodeAlgorithm5
        {
            get
            {
                return _encodeAlgorithm5;
            }
            set
            {
                if (_encodeAlgorithm5 == value)
                {
                    return;
                }
                _encodeAlgorithm5 = value;
                RaisePropertyChanged(nameof(EncodeAlgorithm5));
            }
        }

        public string EncodeAlgorithm6
        {
            get
            {
                return _encodeAlgorithm6;
            }
            set
            {
                if (_encodeAlgorithm6 == value)
                {
                    return;
                }
                _encodeAlgorithm6 = value;
                RaisePropertyChanged(nameof(EncodeAlgorithm6));
            }
        }

        /// <summary>
        /// Unlike the slot setters, this raises a notification even when the value is unchanged.
        /// RefreshTailGroupBoxIsVisible writes the backing field directly instead of going through
        /// this setter.
        /// </summary>
        public bool Ny6TailGroupBoxIsVisible
        {
            get
            {
                return _ny6TailGroupBoxIsVisible;
            }
            set
            {
                _ny6TailGroupBoxIsVisible = value;
                RaisePropertyChanged(nameof(Ny6TailGroupBoxIsVisible));
            }
        }

        public bool NxpTailGroupBoxIsVisible
        {
            get
            {
                return _nxpTailGroupBoxIsVisible;
            }
            set
            {
                _nxpTailGroupBoxIsVisible = value;
                RaisePropertyChanged(nameof(NxpTailGroupBoxIsVisible));
            }
        }

        /// <summary>
        /// The getter returns the live instance that OK clears and refills. If a new dictionary is
        /// assigned through the setter, later OK runs clear and fill that new one instead.
        /// </summary>
        public Dictionary<EncodeAlgorithm, EncodeAlgorithm> HeadMappingDictionary { get { return _headDic; } set { _headDic = value; } }
        public Dictionary<EncodeAlgorithm, EncodeAlgorithm> TailMappingDictionary { get { return _tailDic; } set { _tailDic = value; } }

        #endregion

        #region function

        /// <summary>
        /// Rebuilds the options in place, so existing bindings to the same collection keep working.
        /// The selected slot strings are not reset, so a slot can keep a value that the new target
        /// does not list, for example "ADPCM5" after switching the target to NY7.
        /// </summary>
        void GenerateTargetIcSeriesItems()
        {
            _encodeAlgorithms.Clear();

            switch (_targetIcSeries)
            {
                case IcSeries.NX1:
                    _encodeAlgorithms.Add("μ-LAW");
                    _encodeAlgorithms.Add("PCM");
                    _encodeAlgorithms.Add("ADPCM5");
                    break;

                case IcSeries.NY6:
                    _encodeAlgorithms.Add("PCM");
                    _encodeAlgorithms.Add("ADPCM5");
                    break;

                case IcSeries.NY7:
                    _encodeAlgorithms.Add("PCM");
                    _encodeAlgorithms.Add("ADPCM");
                    break;
            }

            RaisePropertyChanged("EncodeAlgorithms");
        }

        /// <summary>
        /// Shows a tail group box only in two cases. NX1 to NY6 shows the NXP box, and NY6 to NX1
        /// shows the NY6 box. These are the same two cases in which the mapping reads slots 4 and
        /// up for the tail. When source and target are the same series, no branch matches and both
        /// flags keep their previous values.
        /// </summary>
        void RefreshTailGroupBoxIsVisible()
        {
            switch (_currentIcSeries)
            {
                case IcSeries.NX1:
                    if (_targetIcSeries == IcSeries.NY6)
                    {
                        _ny6TailGroupBoxIsVisible = false;
                        _nxpTailGroupBoxIsVisible = true;
                    }
                    else if (_targetIcSeries == IcSeries.NY7)
                    {
                        _ny6TailGroupBoxIsVisible = false;
                        _nxpTailGroupBoxIsVisible = false;
                    }
                    break;

                case IcSeries.NY6:
                    if (_targetIcSeries == IcSeries.NX1)
                    {
                        _ny6TailGroupBoxIsVisible = true;
                        _nxpTailGroupBoxIsVisible = false;
                    }
                    else if (_targetIcSeries == IcSeries.NY7)
                    {
                        _ny6TailGroupBoxIsVisible = false;
                        _nxpTailGroupBoxIsVisible = false;
                    }
                    break;

                case IcSeries.NY7:
                    _ny6TailGroupBoxIsVisible = false;
                    _nxpTailGroupBoxIsVisible = false;
                    break;
            }
            // The fields were set directly, so the change is announced here by name. Without these
            // calls the view would not update.
            RaisePropertyChanged("Ny6TailGroupBoxIsVisible");
            RaisePropertyChanged("NxpTailGroupBoxIsVisible");
        }

        /// <summary>
        /// Maps a display string to its enum value. "ADPCM" becomes DPCM. Any unmatched string,
        /// including null, falls back to PCM.
        /// </summary>
        EncodeAlgorithm ConvertEncodeAlgorithmEnum(string str)
        {
            if (str == "μ-LAW")
            {
                return EncodeAlgorithm.M_LAW;
            }

            if (str == "PCM")
            {
                return EncodeAlgorithm.PCM;
            }

            if (str == "ADPCM5")
            {
                return EncodeAlgorithm.ADPCM5;
            }

            if (str == "ADPCM")
            {
                return EncodeAlgorithm.DPCM;
            }

            if (str == "PCM8")
            {
                return EncodeAlgorithm.PCM8;
            }

            return EncodeAlgorithm.PCM;
        }

        /// <summary>
        /// Called only from ExecuteOk. Both dictionaries are cleared first because Add throws on a
        /// key that is already present, so refilling without clearing would fail on the second run.
        /// When source and target are the same series, both dictionaries stay empty.
        /// </summary>
        void GenerateEncodeAlgorithmMappingDictionary()
        {
            _headDic.Clear();
            _tailDic.Clear();

            switch (_currentIcSeries)
            {
                // For an NX1 source, slots 1 to 3 give the head targets for μ-LAW, PCM and ADPCM5.
                // For example, with target NY6 and slots
                // "PCM","PCM","ADPCM5","PCM","ADPCM5","ADPCM5", the head is {M_LAW→PCM, PCM→PCM,
                // ADPCM5→ADPCM5} and the tail is {M_LAW→PCM, PCM→ADPCM5, ADPCM5→ADPCM5}.
                case IcSeries.NX1:
                    if (_targetIcSeries != IcSeries.NX1)
                    {
                        var source = ConvertEncodeAlgorithmEnum("μ-LAW");
                        var target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm1);
                        _headDic.Add(source, target);

                        source = ConvertEncodeAlgorithmEnum("PCM");
                        target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm2);
                        _headDic.Add(source, target);

                        source = ConvertEncodeAlgorithmEnum("ADPCM5"); ;
                        target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm3);
                        _headDic.Add(source, target);

                        // With target NY7, no tail group box is shown, so the tail repeats the
                        // head choices from slots 1 to 3. Otherwise, with target NY6, the tail
                        // uses slots 4 to 6.
                        if (_targetIcSeries == IcSeries.NY7)
                        {
                            source = ConvertEncodeAlgorithmEnum("μ-LAW");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm1);
                            _tailDic.Add(source, target);

                            source = ConvertEncodeAlgorithmEnum("PCM");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm2);
                            _tailDic.Add(source, target);

                            source = ConvertEncodeAlgorithmEnum("ADPCM5");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm3);
                            _tailDic.Add(source, target);
                        }
                        else
                        {
                            source = ConvertEncodeAlgorithmEnum("μ-LAW");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm4);
                            _tailDic.Add(source, target);

                            source = ConvertEncodeAlgorithmEnum("PCM");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm5);
                            _tailDic.Add(source, target);

                            source = ConvertEncodeAlgorithmEnum("ADPCM5");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm6);
                            _tailDic.Add(source, target);
                        }
                    }
                    break;

                // For an NY6 source, only PCM and ADPCM5 are mapped. The head uses slots 1 and 2,
                // and the tail reuses them for NY7 or takes slots 4 and 5 for NX1.
                case IcSeries.NY6:

                    if (TargetIcSeries != IcSeries.NY6)
                    {
                        var source = ConvertEncodeAlgorithmEnum("PCM");
                        var target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm1);
                        _headDic.Add(source, target);

                        source = ConvertEncodeAlgorithmEnum("ADPCM5");
                        target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm2);
                        _headDic.Add(source, target);

                        if (_targetIcSeries == IcSeries.NY7)
                        {
                            source = ConvertEncodeAlgorithmEnum("PCM");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm1);
                            _tailDic.Add(source, target);

                            source = ConvertEncodeAlgorithmEnum("ADPCM5");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm2);
                            _tailDic.Add(source, target);
                        }
                        else
                        {
                            source = ConvertEncodeAlgorithmEnum("PCM");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm4);
                            _tailDic.Add(source, target);

                            source = ConvertEncodeAlgorithmEnum("ADPCM5");
                            target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm5);
                            _tailDic.Add(source, target);
                        }
                    }
                    break;

                // For an NY7 source, no tail group box is ever shown, so the head and tail get the
                // same two entries from slots 1 and 2. "ADPCM" here becomes the DPCM key.
                case IcSeries.NY7:

                    if (TargetIcSeries != IcSeries.NY7)
                    {
                        var source = ConvertEncodeAlgorithmEnum("PCM");
                        var target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm1);
                        _headDic.Add(source, target);

                        source = ConvertEncodeAlgorithmEnum("ADPCM");
                        target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm2);
                        _headDic.Add(source, target);

                        source = ConvertEncodeAlgorithmEnum("PCM");
                        target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm1);
                        _tailDic.Add(source, target);

                        source = ConvertEncodeAlgorithmEnum("ADPCM");
                        target = ConvertEncodeAlgorithmEnum(_encodeAlgorithm2);
                        _tailDic.Add(source, target);
                    }
                    break;
            }
        }

        #endregion

        #region execute
        /// <summary>
        /// Builds the mappings before closing so the caller can read them once the dialog returns
        /// true. A null window still gets its mappings built, and the dialog is simply not closed.
        /// </summary>
        void ExecuteOk(Window window)
        {
            GenerateEncodeAlgorithmMappingDictionary();
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// Leaves both dictionaries untouched, so they keep whatever an earlier OK produced, or
        /// stay empty if OK never ran.
        /// </summary>
        void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }
        #endregion
    }

}
