/*
 * Builds the model behind a dialog that maps pairs of encoding methods from one or more source
 * chip families onto pairs from a single target family. Initialize must be called after
 * construction. It forms every ordered pair from the target family's method list, creates one
 * group per source family with that family's own ordered pairs, hands both lists to the group, and
 * marks the first group as selected. The fields nx1Vm, ny6Vm and ny7Vm are shared with the
 * PropertyChanged handlers, which switch the other families' groups off when one of them reports
 * EnableMapping as true. Cancel closes the window with a false dialog result.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace Q_Midi.ViewModel
{
    public class EncodeAlgorithmMappingViewModel2 : ViewModelBase
    {
        /// <summary>
        /// Method names per chip family. Initialize pairs every entry with every entry of the same
        /// list, so a list of n names yields n squared pairs: 3 names give 9, and 2 names give 4.
        /// </summary>
        private List<string> _nx1EncodeAlgorithms;
        private List<string> _ny6EncodeAlgorithms;
        private List<string> _ny7EncodeAlgorithms;

        /// <summary>
        /// EnumからDescriptionへの変換
        /// </summary>
        private String EnumToDescription(object value)
        {
            string output = string.Empty;
            // Finds the enum field named by the value's own name and reads its Description
            // attribute, so the value must be a defined member of its enum. If the member has no
            // attribute, its name is returned instead.
            DescriptionAttribute[] attributes = (DescriptionAttribute[])value.GetType()
              .GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0) output = value.ToString();
            else output = attributes[0].Description;
            return output;
        }

        /// <summary>
        /// Does the reverse of EnumToDescription, for EncodeAlgorithm only. It walks the public
        /// fields, skips those without a Description attribute, and returns the boxed value of the
        /// first field whose description matches the value's string form exactly. If nothing
        /// matches, it throws ArgumentException rather than returning null.
        /// </summary>
        private object DescriptionToEnum(object value)
        {
            // valueをstringにキャストする
            String description = value.ToString();
            bool found = false;
            object retEnumValue = null;
            // Description = description のEnumを探してfoundがtrueなら
            // retValにKeyを格納する
            // Enumをループすつ
            foreach (FieldInfo fi in typeof(EncodeAlgorithm).GetFields())
            {
                // DescriptionAttributeを取得
                Attribute attr = Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                if (attr != null)
                {
                    if ((attr as DescriptionAttribute).Description == description)
                    {
                        // Enum members are static fields, so GetValue takes null as the instance.
                        retEnumValue = fi.GetValue(null);
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                // ERROR
                throw new ArgumentException("Not found.", "Description");
            }
            return retEnumValue;
        }


        /// <summary>
        /// Initialize sets these to the most recent group of each family, and the handlers below
        /// read them. A family that is absent from the sources leaves its field as it was.
        /// </summary>
        private Nx1EncodeAlgorithmMappingGroup nx1Vm;
        private Ny6EncodeAlgorithmMappingGroup ny6Vm;
        private Ny7EncodeAlgorithmMappingGroup ny7Vm;

        /// <summary>
        /// Reacts only when EnableMapping changes to true. It then disables the NY6 and NX1 groups,
        /// skipping any that were never created. Nothing in this class turns them back on.
        /// </summary>
        private void Ny7Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == "EnableMapping") && (sender as Ny7EncodeAlgorithmViewModel).EnableMapping)
            {
                // NY6, NX1は有効としない
                if (ny6Vm != null)
                {
                    ny6Vm.IsEnabled = false;
                }

                if (nx1Vm != null)
                {
                    nx1Vm.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Applies the same rule from the NY6 side: turning mapping on here disables the NY7 and
        /// NX1 groups.
        /// </summary>
        private void Ny6Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == "EnableMapping") && (sender as Ny6EncodeAlgorithmViewModel).EnableMapping)
            {
                // NY7, NX1は有効としない
                if (ny7Vm != null)
                {
                    ny7Vm.IsEnabled = false;
                }

                if (nx1Vm != null)
                {
                    nx1Vm.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Applies the same rule from the NX1 side: turning mapping on here disables the NY7 and
        /// NY6 groups.
        /// </summary>
        private void Nx1Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == "EnableMapping") && (sender as Nx1EncodeAlgorithmViewModel).EnableMapping)
            {
                // NY7, NY6は有効としない
                if (ny7Vm != null)
                {
                    ny7Vm.IsEnabled = false;
                }

                if (ny6Vm != null)
                {
                    ny6Vm.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Created once. Initialize empties and refills this same instance, so a bound view follows
        /// the change through collection events, not through a property change.
        /// </summary>
        private ObservableCollection<IEncodeAlgorithmMappingGroup> _encodeAlgorithmMappingGroups = new ObservableCollection<IEncodeAlgorithmMappingGroup>();
        /// <summary>
        /// Seven-point arrow outline: a shaft from x 0 to 20 between y 6 and 12, and a head from x
        /// 20 to the tip at (32, 9) spanning y 0 to 18.
        /// </summary>
        private ObservableCollection<Point> _polygonPoints;

        public EncodeAlgorithmMappingViewModel2()
        {
            _nx1EncodeAlgorithms = new List<string> { "ADPCM5", "μ-LAW", "PCM" };
            _ny6EncodeAlgorithms = new List<string> { "ADPCM5", "PCM" };
            _ny7EncodeAlgorithms = new List<string> { "ADPCM", "PCM" };

            _polygonPoints = new ObservableCollection<Point>
                    {
                        new Point(0, 6),
                        new Point(20, 6),
                        new Point(20, 0),
                        new Point(32, 9),
                        new Point(20, 18),
                        new Point(20, 12),
                        new Point(0, 12),
                    };
        }

        /// <summary>
        /// Each family in sources produces one group, in the order given. A repeated family adds
        /// another group, and its field then points to the latest one.
        /// </summary>
        public void Initialize(List<IcSeries> sources, IcSeries target)
        {
            List<string> mapping = new List<string>();

            // Example: target NY6 gives four choices, "ADPCM5 + ADPCM5", "ADPCM5 + PCM", "PCM +
            // ADPCM5" and "PCM + PCM", and target NX1 gives nine. A target outside these three
            // cases leaves mapping empty, so no row gets a preselected choice.
            switch (target)
            {
                case IcSeries.NX1:
                    foreach (String firstSoundBank in _nx1EncodeAlgorithms)
                    {
                        foreach (String secondSoundBank in _nx1EncodeAlgorithms)
                        {
                            string key = firstSoundBank + " + " + secondSoundBank;
                            mapping.Add(key);
                        }
                    }
                    break;

                case IcSeries.NY6:
                    foreach (String firstSoundBank in _ny6EncodeAlgorithms)
                    {
                        foreach (String secondSoundBank in _ny6EncodeAlgorithms)
                        {
                            string key = firstSoundBank + " + " + secondSoundBank;
                            mapping.Add(key);
                        }
                    }
                    break;

                case IcSeries.NY7:
                    foreach (String firstSoundBank in _ny7EncodeAlgorithms)
                    {
                        foreach (String secondSoundBank in _ny7EncodeAlgorithms)
                        {
                            string key = firstSoundBank + " + " + secondSoundBank;
                            mapping.Add(key);
                        }
                    }
                    break;
            }

            // Drops the groups from an earlier call, so repeated calls do not pile up groups.
            _encodeAlgorithmMappingGroups.Clear();
            foreach (IcSeries source in sources)
            {
                if (source == IcSeries.NX1)
                {
                    // NX1の場合
                    nx1Vm = new Nx1EncodeAlgorithmMappingGroup();

                    List<string> original = new List<string>();
                    foreach (String firstSoundBank in _nx1EncodeAlgorithms)
                    {
                        foreach (String secondSoundBank in _nx1EncodeAlgorithms)
                        {
                            string key = firstSoundBank + " + " + secondSoundBank;
                            original.Add(key);
                        }
                    }

                    // The group is initialized before it is added, so its rows already hold their
                    // choices and preselection when the collection first exposes it.
                    nx1Vm.Initialize(original, mapping);
                    // Removing the handler before adding it keeps at most one subscription of this
                    // handler on the group.
                    nx1Vm.PropertyChanged -= Nx1Vm_PropertyChanged;
                    nx1Vm.PropertyChanged += Nx1Vm_PropertyChanged;

                    _encodeAlgorithmMappingGroups.Add(nx1Vm);
                }
                else if (source == IcSeries.NY6)
                {
                    // NY6の場合
                    ny6Vm = new Ny6EncodeAlgorithmMappingGroup();

                    List<string> original = new List<string>();
                    foreach (String firstSoundBank in _ny6EncodeAlgorithms)
                    {
                        foreach (String secondSoundBank in _ny6EncodeAlgorithms)
                        {
                            string key = firstSoundBank + " + " + secondSoundBank;
                            original.Add(key);
                        }
                    }

                    ny6Vm.Initialize(original, mapping);
                    ny6Vm.PropertyChanged -= Ny6Vm_PropertyChanged;
                    ny6Vm.PropertyChanged += Ny6Vm_PropertyChanged;

                    _encodeAlgorithmMappingGroups.Add(ny6Vm);
                }
                else if (source == IcSeries.NY7)
                {
                    // NY7の場合
                    ny7Vm = new Ny7EncodeAlgorithmMappingGroup();

                    List<string> original = new List<string>();
                    foreach (String firstSoundBank in _ny7EncodeAlgorithms)
                    {
                        foreach (String secondSoundBank in _ny7EncodeAlgorithms)
                        {
                            string key = firstSoundBank + " + " + secondSoundBank;
                            original.Add(key);
                        }
                    }

                    ny7Vm.Initialize(original, mapping);
                    ny7Vm.PropertyChanged -= Ny7Vm_PropertyChanged;
                    ny7Vm.PropertyChanged += Ny7Vm_PropertyChanged;

                    _encodeAlgorithmMappingGroups.Add(ny7Vm);
                }
            }


            // With no sources the collection stays empty and nothing is selected.
            if (_encodeAlgorithmMappingGroups.Count > 0)
            {
                _encodeAlgorithmMappingGroups[0].IsSelected = true;
            }
        }


        #region OKコマンド

        private RelayCommand<Window> _ok;

        public RelayCommand<Window> OkCommand
        {
            get
            {
                // The command is created on first read and reused after that, so every binding
                // gets the same instance.
                return _ok
                    ?? (_ok = new RelayCommand<Window>(ExecuteOk, false));
            }
        }

        private void ExecuteOk(Window window)
        {
        }

        #endregion

        #region キャンセルコマンド

        private RelayCommand<Window> _cancel;

        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel
                    ?? (_cancel = new RelayCommand<Window>(ExecuteCancel, false));
            }
        }

        /// <summary>
        /// The window arrives as the command parameter, and a null parameter does nothing. WPF
        /// accepts DialogResult only on a window opened with ShowDialog.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        #endregion


        /// <summary>
        /// The change is raised only when a different collection instance is assigned.
        /// </summary>
        public ObservableCollection<IEncodeAlgorithmMappingGroup> EncodeAlgorithmMappingGroups
        {
            get { return _encodeAlgorithmMappingGroups; }
            set
            {
                if (_encodeAlgorithmMappingGroups == value) return;
                _encodeAlgorithmMappingGroups = value;
                RaisePropertyChanged("EncodeAlgorithmMappingGroups");
            }
        }
    }
}
