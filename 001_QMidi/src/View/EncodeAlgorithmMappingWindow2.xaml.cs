/*
 * Shows a dialog where the user maps each encoding pair of one or more source chip families to a
 * head-plus-tail encoding pair of one target family, and returns the result as a dictionary. The
 * caller constructs the window and calls an Initialize overload. That call refills every combo box
 * with the target's options, shows only the source families' groups and ticks one radio button. On
 * OK only the checked group is read: each row's text block and combo text is split at " + ",
 * parsed into a family-specific pair object and stored as a source-to-target entry. Cancel, or OK
 * with no radio button checked, leaves MappingEncodeAlgorithms null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Nyquest.Core;

namespace Q_Midi.View
{
    /// <summary>
    /// Interaction logic for EncodeAlgorithmMappingWindow2.xaml
    /// </summary>
    public partial class EncodeAlgorithmMappingWindow2
    {
        /// <summary>
        /// Target family set by InitializeEncodeMappingGroup; okButton_Click parses every combo
        /// selection with it. NY7 stays in force if Initialize is never called, which matches the
        /// NY7 radio button the constructor checks.
        /// </summary>
        private ChipFamily _targetIcSeries = ChipFamily.NY7;
        /// <summary>
        /// Default combo indexes, one per target family, each applied to every combo box when that
        /// family is the target. With the lists from GetMappingEncodeAlgorithms, index 1 selects
        /// "μ-LAW + PCM" for NX1, "ADPCM + PCM" for NY6 and "PCM + PCM" for NY7. An index at or
        /// past the list length (NY7 has only two entries) would throw when applied.
        /// </summary>
        private int _ny6EncodeAlgorithmDefaultIndex = 1;
        private int _ny7EncodeAlgorithmDefaultIndex = 1;
        private int _nx1EncodeAlgorithmDefaultIndex = 1;
        /// <summary>
        /// Head/tail encoding pair for the NY6 family. The three nested pair classes share one
        /// shape and differ only in type, so pairs of different families never compare equal.
        /// </summary>
        internal class Ny6EncodeAlgorithm : ISynthesisEncodeAlgorithm
        {
            public VoiceEncodingAlgorithm Head { get; set; } = VoiceEncodingAlgorithm.PCM;
            public VoiceEncodingAlgorithm Tail { get; set; } = VoiceEncodingAlgorithm.PCM;

            /// <summary>
            /// Equal only when the other object is the same pair class with the same Head and Tail.
            /// For null or another family's class the null-conditional yields null, which never
            /// equals an enum value, and &amp;&amp; stops before the second dereference.
            /// </summary>
            public override bool Equals(object encodeAlgorithm)
            {
                bool equalFlag = false;
                Ny6EncodeAlgorithm? ny6EncodeAlgorithm = encodeAlgorithm as Ny6EncodeAlgorithm;
                if (ny6EncodeAlgorithm?.Head == Head && ny6EncodeAlgorithm.Tail == Tail)
                {
                    equalFlag = true;
                }

                return equalFlag;
            }

            /// <summary>
            /// Gives every instance the same hash, so objects equal under Equals always share a
            /// hash and dictionary keys of this type are told apart by Equals alone.
            /// </summary>
            public override int GetHashCode()
            {
                return 0;
            }
        }
        /// <summary>
        /// NY7 counterpart of Ny6EncodeAlgorithm; Equals and GetHashCode follow the same rules.
        /// </summary>
        internal class Ny7EncodeAlgorithm : ISynthesisEncodeAlgorithm
        {
            public VoiceEncodingAlgorithm Head { get; set; } = VoiceEncodingAlgorithm.PCM;
            public VoiceEncodingAlgorithm Tail { get; set; } = VoiceEncodingAlgorithm.PCM;

            public override bool Equals(object encodeAlgorithm)
            {
                bool equalFlag = false;
                Ny7EncodeAlgorithm? ny7EncodeAlgorithm = encodeAlgorithm as Ny7EncodeAlgorithm;
                if (ny7EncodeAlgorithm?.Head == Head && ny7EncodeAlgorithm.Tail == Tail)
                {
                    equalFlag = true;
                }

                return equalFlag;
            }

            public override int GetHashCode()
            {
                return 0;
            }
        }
        /// <summary>
        /// NX1 counterpart of Ny6EncodeAlgorithm; the object-based Equals and GetHashCode follow
        /// the same rules.
        /// </summary>
        internal class Nx1EncodeAlgorithm : ISynthesisEncodeAlgorithm
        {
            public VoiceEncodingAlgorithm Head { get; set; } = VoiceEncodingAlgorithm.PCM;
            public VoiceEncodingAlgorithm Tail { get; set; } = VoiceEncodingAlgorithm.PCM;

            public override bool Equals(object encodeAlgorithm)
            {
                bool equalFlag = false;
                Nx1EncodeAlgorithm? nx1EncodeAlgorithm = encodeAlgorithm as Nx1EncodeAlgorithm;
                if (nx1EncodeAlgorithm?.Head == Head && nx1EncodeAlgorithm.Tail == Tail)
                {
                    equalFlag = true;
                }

                return equalFlag;
            }

            /// <summary>
            /// Compares the fields directly without a null check, so other must be non-null.
            /// </summary>
            protected bool Equals(Nx1EncodeAlgorithm other)
            {
                return Head == other.Head && Tail == other.Tail;
            }

            public override int GetHashCode()
            {
                return 0;
            }
        }

        /// <summary>
        /// ソースICとターゲットICのEncodeAlgorithmの紐づけ結果
        /// </summary>
        public Dictionary<ISynthesisEncodeAlgorithm, ISynthesisEncodeAlgorithm> MappingEncodeAlgorithms { get; private set; }

        /// <summary>
        /// Returns the part before the first " + ". It returns the whole string when there is no
        /// separator and an empty string for empty input. For "μ-LAW + PCM" the separator sits at
        /// index 5, giving "μ-LAW".
        /// </summary>
        private string GetHeadEncodeAlgorithmString(string encodeAlgorithmString)
        {
            string headEncodeAlgorithmString = string.Empty;
            // Null text passes this check and would make IndexOf throw a NullReferenceException.
            if (encodeAlgorithmString != string.Empty)
            {
                int plusMarkIndex = encodeAlgorithmString.IndexOf(" + ", StringComparison.Ordinal);
                headEncodeAlgorithmString = plusMarkIndex != -1 ? encodeAlgorithmString.Substring(0, plusMarkIndex) : encodeAlgorithmString;
            }

            return headEncodeAlgorithmString;
        }
        /// <summary>
        /// Returns the part after the first " + ", skipping its three characters, with the same
        /// fallbacks as the head. For "μ-LAW + PCM" (length 11, separator at 5) this is
        /// Substring(8, 3), or "PCM". With no separator the head and tail are the same string, so
        /// "PCM" parses as PCM + PCM.
        /// </summary>
        private string GetTailEncodeAlgorithmString(string encodeAlgorithmString)
        {
            string tailEncodeAlgorithmString = string.Empty;
            if (encodeAlgorithmString != string.Empty)
            {
                int plusMarkIndex = encodeAlgorithmString.IndexOf(" + ", StringComparison.Ordinal);
                tailEncodeAlgorithmString = plusMarkIndex != -1 ? encodeAlgorithmString.Substring(plusMarkIndex + 3, encodeAlgorithmString.Length - plusMarkIndex - 3) : encodeAlgorithmString;
            }

            return tailEncodeAlgorithmString;
        }

        /// <summary>
        /// Creates the pair object for the family, then fills Head and Tail from the text. Families
        /// other than NX1, NY6 and NY7 get null, and okButton_Click skips a row when either side is
        /// null.
        /// </summary>
        private ISynthesisEncodeAlgorithm? GetEncodeAlgorithm(ChipFamily icSeries, string encodeAlgorithmString)
        {
            ISynthesisEncodeAlgorithm? encodeAlgorithm = null;
            if (icSeries == ChipFamily.NX1)
            {
                encodeAlgorithm = new Nx1EncodeAlgorithm();
            }
            else if (icSeries == ChipFamily.NY6)
            {
                encodeAlgorithm = new Ny6EncodeAlgorithm();
            }
            else if (icSeries == ChipFamily.NY7)
            {
                encodeAlgorithm = new Ny7EncodeAlgorithm();
            }

            if (encodeAlgorithm != null)
            {
                string headEncodeAlgorithmString = GetHeadEncodeAlgorithmString(encodeAlgorithmString);
                string tailEncodeAlgorithmString = GetTailEncodeAlgorithmString(encodeAlgorithmString);

                // The literal "ADPCM" is resolved per family before any table lookup: NX1 and NY6
                // get ADPCM5, and NY7 gets ADPCM. This matters because the NY6 option list shows
                // "ADPCM" rather than the table's "ADPCM5" text, and a plain reverse lookup of
                // "ADPCM" would return ADPCM.
                if (headEncodeAlgorithmString == "ADPCM")
                {
                    if (icSeries == ChipFamily.NX1 || icSeries == ChipFamily.NY6)
                    {
                        encodeAlgorithm.Head = VoiceEncodingAlgorithm.ADPCM5;
                    }
                    else if (icSeries == ChipFamily.NY7)
                    {
                        encodeAlgorithm.Head = VoiceEncodingAlgorithm.ADPCM;
                    }
                }
                else
                {
                    // Any other text goes through the reverse table lookup. Unrecognised text
                    // yields default(VoiceEncodingAlgorithm), the enum's zero value, rather than
                    // an error.
                    encodeAlgorithm.Head = OptionText.Getobject<VoiceEncodingAlgorithm>(headEncodeAlgorithmString);
                }
                // The tail follows the same ADPCM rule as the head.
                if (tailEncodeAlgorithmString == "ADPCM")
                {
                    if (icSeries == ChipFamily.NX1 || icSeries == ChipFamily.NY6)
                    {
                        encodeAlgorithm.Tail = VoiceEncodingAlgorithm.ADPCM5;
                    }
                    else if (icSeries == ChipFamily.NY7)
                    {
                        encodeAlgorithm.Tail = VoiceEncodingAlgorithm.ADPCM;
                    }
                }
                else
                {
                    encodeAlgorithm.Tail = OptionText.Getobject<VoiceEncodingAlgorithm>(tailEncodeAlgorithmString);
                }
            }

            return encodeAlgorithm;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // The dictionary is built from scratch on each click, so no entries carry over from an
            // earlier state.
            MappingEncodeAlgorithms = new Dictionary<ISynthesisEncodeAlgorithm, ISynthesisEncodeAlgorithm>();
            // Only the group of the checked radio button is read; rows in other visible groups are
            // ignored.
            if (nx1RadioButton.IsChecked == true)
            {
                // Each row pairs the source text beside it, parsed with the source family, with
                // the combo selection, parsed with the target family. A row with no combo
                // selection is skipped. If two rows of one group parse to the same Head and Tail,
                // Dictionary.Add throws ArgumentException, because keys compare by value.
                ISynthesisEncodeAlgorithm? nx1EncodeAlgorithmNx1 = GetEncodeAlgorithm(ChipFamily.NX1, nx1TextBlock1.Text);
                ISynthesisEncodeAlgorithm? targetNx1EncodeAlgorithmNx1 = null;
                if (nx1ComboBox1.SelectedItem != null)
                {
                    targetNx1EncodeAlgorithmNx1 = GetEncodeAlgorithm(_targetIcSeries, nx1ComboBox1.SelectedItem.ToString());
                }
                if (nx1EncodeAlgorithmNx1 != null && targetNx1EncodeAlgorithmNx1 != null)
                {
                    MappingEncodeAlgorithms.Add(nx1EncodeAlgorithmNx1, targetNx1EncodeAlgorithmNx1);
                }
                ISynthesisEncodeAlgorithm? nx1EncodeAlgorithmNx3 = GetEncodeAlgorithm(ChipFamily.NX1, nx1TextBlock2.Text);
                ISynthesisEncodeAlgorithm? targetNx1EncodeAlgorithmNx3 = null;
                if (nx1ComboBox2.SelectedItem != null)
                {
                    targetNx1EncodeAlgorithmNx3 = GetEncodeAlgorithm(_targetIcSeries, nx1ComboBox2.SelectedItem.ToString());
                }
                if (nx1EncodeAlgorithmNx3 != null && targetNx1EncodeAlgorithmNx3 != null)
                {
                    MappingEncodeAlgorithms.Add(nx1EncodeAlgorithmNx3, targetNx1EncodeAlgorithmNx3);
                }
                ISynthesisEncodeAlgorithm? nx1EncodeAlgorithmNx7 = GetEncodeAlgorithm(ChipFamily.NX1, nx1TextBlock3.Text);
                ISynthesisEncodeAlgorithm? targetNx1EncodeAlgorithmNx7 = null;
                if (nx1ComboBox3.SelectedItem != null)
                {
                    targetNx1EncodeAlgorithmNx7 = GetEncodeAlgorithm(_targetIcSeries, nx1ComboBox3.SelectedItem.ToString());
                }
                if (nx1EncodeAlgorithmNx7 != null && targetNx1EncodeAlgorithmNx7 != null)
                {
                    MappingEncodeAlgorithms.Add(nx1EncodeAlgorithmNx7, targetNx1EncodeAlgorithmNx7);
                }
            }
            else if (ny6RadioButton.IsChecked == true)
            {
                // The NY6 group has three rows, each handled by the same per-row rule.
                ISynthesisEncodeAlgorithm? ny6EncodeAlgorithmNy6 = GetEncodeAlgorithm(ChipFamily.NY6, ny6TextBlock1.Text);
                ISynthesisEncodeAlgorithm? targetNy6EncodeAlgorithmNy6 = null;
                if (ny6ComboBox1.SelectedItem != null)
                {
                    targetNy6EncodeAlgorithmNy6 = GetEncodeAlgorithm(_targetIcSeries, ny6ComboBox1.SelectedItem.ToString());
                }
                if (ny6EncodeAlgorithmNy6 != null && targetNy6EncodeAlgorithmNy6 != null)
                {
                    MappingEncodeAlgorithms.Add(ny6EncodeAlgorithmNy6, targetNy6EncodeAlgorithmNy6);
                }
                ISynthesisEncodeAlgorithm? ny6EncodeAlgorithmNy7 = GetEncodeAlgorithm(ChipFamily.NY6, ny6TextBlock2.Text);
                ISynthesisEncodeAlgorithm? targetNy6EncodeAlgorithmNy7 = null;
                if (ny6ComboBox2.SelectedItem != null)
                {
                    targetNy6EncodeAlgorithmNy7 = GetEncodeAlgorithm(_targetIcSeries, ny6ComboBox2.SelectedItem.ToString());
                }
                if (ny6EncodeAlgorithmNy7 != null && targetNy6EncodeAlgorithmNy7 != null)
                {
                    MappingEncodeAlgorithms.Add(ny6EncodeAlgorithmNy7, targetNy6EncodeAlgorithmNy7);
                }
                ISynthesisEncodeAlgorithm? ny6EncodeAlgorithmNx7 = GetEncodeAlgorithm(ChipFamily.NY6, ny6TextBlock3.Text);
                ISynthesisEncodeAlgorithm? targetNy6EncodeAlgorithmNx7 = null;
                if (ny6ComboBox3.SelectedItem != null)
                {
                    targetNy6EncodeAlgorithmNx7 = GetEncodeAlgorithm(_targetIcSeries, ny6ComboBox3.SelectedItem.ToString());
                }
                if (ny6EncodeAlgorithmNx7 != null && targetNy6EncodeAlgorithmNx7 != null)
                {
                    MappingEncodeAlgorithms.Add(ny6EncodeAlgorithmNx7, targetNy6EncodeAlgorithmNx7);
                }
            }
            else if (ny7RadioButton.IsChecked == true)
            {
                // The NY7 group has only two rows.
                ISynthesisEncodeAlgorithm? ny7EncodeAlgorithmNy6 = GetEncodeAlgorithm(ChipFamily.NY7, ny7TextBlock1.Text);
                ISynthesisEncodeAlgorithm? targetNy7EncodeAlgorithmNy6 = null;
                if (ny7ComboBox1.SelectedItem != null)
                {
                    targetNy7EncodeAlgorithmNy6 = GetEncodeAlgorithm(_targetIcSeries, ny7ComboBox1.SelectedItem.ToString());
                }
                if (ny7EncodeAlgorithmNy6 != null && targetNy7EncodeAlgorithmNy6 != null)
                {
                    MappingEncodeAlgorithms.Add(ny7EncodeAlgorithmNy6, targetNy7EncodeAlgorithmNy6);
                }
                ISynthesisEncodeAlgorithm? ny7EncodeAlgorithmNx7 = GetEncodeAlgorithm(ChipFamily.NY7, ny7TextBlock2.Text);
                ISynthesisEncodeAlgorithm? targetNy7EncodeAlgorithmNx7 = null;
                if (ny7ComboBox2.SelectedItem != null)
                {
                    targetNy7EncodeAlgorithmNx7 = GetEncodeAlgorithm(_targetIcSeries, ny7ComboBox2.SelectedItem.ToString());
                }
                if (ny7EncodeAlgorithmNx7 != null && targetNy7EncodeAlgorithmNx7 != null)
                {
                    MappingEncodeAlgorithms.Add(ny7EncodeAlgorithmNx7, targetNy7EncodeAlgorithmNx7);
                }
            }
            else
            {
                // With no radio button checked the mapping is null, yet the dialog still reports
                // true.
                MappingEncodeAlgorithms = null;
            }
            // DialogResult can only be set on a window opened with ShowDialog, and it becomes that
            // call's return value.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Null tells the caller that no mapping was chosen; ShowDialog then returns false.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            MappingEncodeAlgorithms = null;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Sets defaults that apply until Initialize replaces them: every combo offers "ADPCM +
        /// ADPCM" and "PCM + PCM" with the latter selected, and the NY7 radio button is checked.
        /// SelectedItem finds the item by string equality with the added entries.
        /// </summary>
        public EncodeAlgorithmMappingWindow2()
        {
            InitializeComponent();
            ny6ComboBox1.Items.Add("ADPCM + ADPCM");
            ny6ComboBox1.Items.Add("PCM + PCM");
            ny6ComboBox1.SelectedItem = "PCM + PCM";
            ny6ComboBox2.Items.Add("ADPCM + ADPCM");
            ny6ComboBox2.Items.Add("PCM + PCM");
            ny6ComboBox2.SelectedItem = "PCM + PCM";
            ny6ComboBox3.Items.Add("ADPCM + ADPCM");
            ny6ComboBox3.Items.Add("PCM + PCM");
            ny6ComboBox3.SelectedItem = "PCM + PCM";
            ny7ComboBox1.Items.Add("ADPCM + ADPCM");
            ny7ComboBox1.Items.Add("PCM + PCM");
            ny7ComboBox1.SelectedItem = "PCM + PCM";
            ny7ComboBox2.Items.Add("ADPCM + ADPCM");
            ny7ComboBox2.Items.Add("PCM + PCM");
            ny7ComboBox2.SelectedItem = "PCM + PCM";

            // This NY7 check stays in effect when Initialize receives an empty source list.
            ny7RadioButton.IsChecked = true;

            nx1ComboBox1.Items.Add("ADPCM + ADPCM");
            nx1ComboBox1.Items.Add("PCM + PCM");
            nx1ComboBox1.SelectedItem = "PCM + PCM";
            nx1ComboBox2.Items.Add("ADPCM + ADPCM");
            nx1ComboBox2.Items.Add("PCM + PCM");
            nx1ComboBox2.SelectedItem = "PCM + PCM";
            nx1ComboBox3.Items.Add("ADPCM + ADPCM");
            nx1ComboBox3.Items.Add("PCM + PCM");
            nx1ComboBox3.SelectedItem = "PCM + PCM";
        }

        /// <summary>
        /// Fixes the window height at 94 plus the Height of each enabled group box; setting
        /// MinHeight equal to MaxHeight prevents vertical resizing. It reads IsEnabled, so it must
        /// run after the groups are enabled, as at the end of InitializeEncodeMappingGroup. For
        /// example, NY6 and NX1 groups of height 100 and 130 give 324.
        /// </summary>
        private void AdjustWindowHeight()
        {
            double mainWindowHeight = 94;
            // WPF leaves Height as NaN unless a height is set, and adding NaN would make the whole
            // sum NaN.
            if (ny6GroupBox.IsEnabled)
            {
                mainWindowHeight = mainWindowHeight + ny6GroupBox.Height;
            }
            if (ny7GroupBox.IsEnabled)
            {
                mainWindowHeight = mainWindowHeight + ny7GroupBox.Height;
            }
            if (nx1GroupBox.IsEnabled)
            {
                mainWindowHeight = mainWindowHeight + nx1GroupBox.Height;
            }
            MinHeight = mainWindowHeight;
            MaxHeight = mainWindowHeight;
        }

        /// <summary>
        /// Builds the "head + tail" display strings offered for a target: NX1 gets μ-LAW + μ-LAW,
        /// μ-LAW + PCM and PCM + PCM. NY6 gets ADPCM + ADPCM, ADPCM + PCM and PCM + PCM, and NY7
        /// gets ADPCM + ADPCM and PCM + PCM. Any other family gives an empty list. These strings
        /// must survive the trip back through GetEncodeAlgorithm, so the separator and texts have
        /// to match what it parses.
        /// </summary>
        private List<string> GetMappingEncodeAlgorithms(ChipFamily icSeries)
        {
            List<string> encodeAlgorithms = new ();
            switch (icSeries)
            {
                case ChipFamily.NX1:
                    string nx1MuLaw = OptionText.GetText(VoiceEncodingAlgorithm.MuLaw);
                    string nx1Pcm = OptionText.GetText(VoiceEncodingAlgorithm.PCM);
                    encodeAlgorithms.Add(nx1MuLaw+" + "+ nx1MuLaw);
                    encodeAlgorithms.Add(nx1MuLaw+" + "+ nx1Pcm);
                    encodeAlgorithms.Add(nx1Pcm+" + "+ nx1Pcm);
                    break;
                case ChipFamily.NY6:
                    // NY6 uses the literal "ADPCM" instead of GetText(ADPCM5), which would show
                    // "ADPCM5"; GetEncodeAlgorithm maps this literal back to ADPCM5 for NY6.
                    string ny6Adpcm = "ADPCM";
                    string ny6Pcm = OptionText.GetText(VoiceEncodingAlgorithm.PCM);
                    encodeAlgorithms.Add(ny6Adpcm+" + "+ ny6Adpcm);
                    encodeAlgorithms.Add(ny6Adpcm+" + "+ ny6Pcm);
                    encodeAlgorithms.Add(ny6Pcm+" + "+ ny6Pcm);
                    break;
                case ChipFamily.NY7:
                    string ny7Adpcm = OptionText.GetText(VoiceEncodingAlgorithm.ADPCM);
                    string ny7Pcm = OptionText.GetText(VoiceEncodingAlgorithm.PCM);
                    encodeAlgorithms.Add(ny7Adpcm+" + "+ ny7Adpcm);
                    encodeAlgorithms.Add(ny7Pcm+" + "+ ny7Pcm);
                    break;
            }

            return encodeAlgorithms;
        }

        /// <summary>
        /// Sets _targetIcSeries first, because the default-selection branch below and
        /// okButton_Click both depend on it. The label falls back to "NY7" for any family other
        /// than NX1 and NY6.
        /// </summary>
        private void InitializeEncodeMappingGroup(List<ChipFamily> sourceIcSeries, ChipFamily targetIcSeries)
        {
            _targetIcSeries = targetIcSeries;
            string targetIcSeriesString = "NY7";
            if (_targetIcSeries == ChipFamily.NX1)
            {
                targetIcSeriesString = "NX1";
            }
            else if (_targetIcSeries == ChipFamily.NY6)
            {
                targetIcSeriesString = "NY6";
            }
            // Every combo in all three groups gets the same target list, whether or not its group
            // will be shown.
            List<string> targetEncodeAlgorithms = GetMappingEncodeAlgorithms(targetIcSeries);
            /* NY6, NY7 ターゲット */
            ny6TargetIcTextBlock.Text = targetIcSeriesString;
            ny6ComboBox1.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                ny6ComboBox1.Items.Add(mappingEncodeAlgorithm);
            }
            ny6ComboBox2.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                ny6ComboBox2.Items.Add(mappingEncodeAlgorithm);
            }
            ny6ComboBox3.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                ny6ComboBox3.Items.Add(mappingEncodeAlgorithm);
            }
            ny7TargetIcTextBlock.Text = targetIcSeriesString;
            ny7ComboBox1.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                ny7ComboBox1.Items.Add(mappingEncodeAlgorithm);
            }
            ny7ComboBox2.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                ny7ComboBox2.Items.Add(mappingEncodeAlgorithm);
            }

            nx1TargetIcTextBlock.Text = targetIcSeriesString;
            nx1ComboBox1.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                nx1ComboBox1.Items.Add(mappingEncodeAlgorithm);
            }
            nx1ComboBox2.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                nx1ComboBox2.Items.Add(mappingEncodeAlgorithm);
            }
            nx1ComboBox3.Items.Clear();
            foreach (string mappingEncodeAlgorithm in targetEncodeAlgorithms)
            {
                nx1ComboBox3.Items.Add(mappingEncodeAlgorithm);
            }
            // Selects the target's default index in every combo. For a target outside the three
            // families the lists are empty and no branch runs, so the combos stay unselected and
            // OK adds no entries.
            if (_targetIcSeries == ChipFamily.NX1)
            {
                ny6ComboBox1.SelectedItem = ny6ComboBox1.Items[_nx1EncodeAlgorithmDefaultIndex];
                ny6ComboBox2.SelectedItem = ny6ComboBox2.Items[_nx1EncodeAlgorithmDefaultIndex];
                ny6ComboBox3.SelectedItem = ny6ComboBox3.Items[_nx1EncodeAlgorithmDefaultIndex];
                ny7ComboBox1.SelectedItem = ny7ComboBox1.Items[_nx1EncodeAlgorithmDefaultIndex];
                ny7ComboBox2.SelectedItem = ny7ComboBox2.Items[_nx1EncodeAlgorithmDefaultIndex];
                nx1ComboBox1.SelectedItem = nx1ComboBox1.Items[_nx1EncodeAlgorithmDefaultIndex];
                nx1ComboBox2.SelectedItem = nx1ComboBox2.Items[_nx1EncodeAlgorithmDefaultIndex];
                nx1ComboBox3.SelectedItem = nx1ComboBox3.Items[_nx1EncodeAlgorithmDefaultIndex];
            }
            else if (_targetIcSeries == ChipFamily.NY6)
            {
                ny6ComboBox1.SelectedItem = ny6ComboBox1.Items[_ny6EncodeAlgorithmDefaultIndex];
                ny6ComboBox2.SelectedItem = ny6ComboBox2.Items[_ny6EncodeAlgorithmDefaultIndex];
                ny6ComboBox3.SelectedItem = ny6ComboBox3.Items[_ny6EncodeAlgorithmDefaultIndex];
                ny7ComboBox1.SelectedItem = ny7ComboBox1.Items[_ny6EncodeAlgorithmDefaultIndex];
                ny7ComboBox2.SelectedItem = ny7ComboBox2.Items[_ny6EncodeAlgorithmDefaultIndex];
                nx1ComboBox1.SelectedItem = nx1ComboBox1.Items[_ny6EncodeAlgorithmDefaultIndex];
                nx1ComboBox2.SelectedItem = nx1ComboBox2.Items[_ny6EncodeAlgorithmDefaultIndex];
                nx1ComboBox3.SelectedItem = nx1ComboBox3.Items[_ny6EncodeAlgorithmDefaultIndex];
            }
            else if (_targetIcSeries == ChipFamily.NY7)
            {
                ny6ComboBox1.SelectedItem = ny6ComboBox1.Items[_ny7EncodeAlgorithmDefaultIndex];
                ny6ComboBox2.SelectedItem = ny6ComboBox2.Items[_ny7EncodeAlgorithmDefaultIndex];
                ny6ComboBox3.SelectedItem = ny6ComboBox3.Items[_ny7EncodeAlgorithmDefaultIndex];
                ny7ComboBox1.SelectedItem = ny7ComboBox1.Items[_ny7EncodeAlgorithmDefaultIndex];
                ny7ComboBox2.SelectedItem = ny7ComboBox2.Items[_ny7EncodeAlgorithmDefaultIndex];
                nx1ComboBox1.SelectedItem = nx1ComboBox1.Items[_ny7EncodeAlgorithmDefaultIndex];
                nx1ComboBox2.SelectedItem = nx1ComboBox2.Items[_ny7EncodeAlgorithmDefaultIndex];
                nx1ComboBox3.SelectedItem = nx1ComboBox3.Items[_ny7EncodeAlgorithmDefaultIndex];
            }

            // Hides and disables all groups, then turns on only those in sourceIcSeries; a family
            // listed twice is harmless. IsEnabled is what AdjustWindowHeight counts, and Hidden,
            // unlike Collapsed, still reserves layout space.
            ny6GroupBox.IsEnabled = false;
            ny6GroupBox.Visibility = Visibility.Hidden;
            ny7GroupBox.IsEnabled = false;
            ny7GroupBox.Visibility = Visibility.Hidden;
            nx1GroupBox.IsEnabled = false;
            nx1GroupBox.Visibility = Visibility.Hidden;
            foreach (ChipFamily icSeries in sourceIcSeries)
            {
                if (icSeries == ChipFamily.NX1)
                {
                    nx1GroupBox.Visibility = Visibility.Visible;
                    nx1GroupBox.IsEnabled = true;
                }
                else if (icSeries == ChipFamily.NY6)
                {
                    ny6GroupBox.Visibility = Visibility.Visible;
                    ny6GroupBox.IsEnabled = true;
                }
                else if (icSeries == ChipFamily.NY7)
                {
                    ny7GroupBox.Visibility = Visibility.Visible;
                    ny7GroupBox.IsEnabled = true;
                }
            }
            AdjustWindowHeight();
        }

        /// <summary>
        /// Checks exactly the radio button for the given family and clears the other two. Any other
        /// value leaves none checked, which makes okButton_Click return a null mapping.
        /// </summary>
        private void ApplyIcSeries(ChipFamily ic)
        {
            switch (ic)
            {
                case ChipFamily.NX1:
                    ny6RadioButton.IsChecked    = false;
                    ny7RadioButton.IsChecked    = false;
                    nx1RadioButton.IsChecked    = true;
                    break;
                case ChipFamily.NY6:
                    ny6RadioButton.IsChecked    = true;
                    ny7RadioButton.IsChecked    = false;
                    nx1RadioButton.IsChecked    = false;
                    break;
                case ChipFamily.NY7:
                    ny6RadioButton.IsChecked    = false;
                    ny7RadioButton.IsChecked    = true;
                    nx1RadioButton.IsChecked    = false;
                    break;
                default:
                    ny6RadioButton.IsChecked    = false;
                    ny7RadioButton.IsChecked    = false;
                    nx1RadioButton.IsChecked    = false;
                    break;
            }
        }

        /// <summary>
        /// Makes the first source family the active group. With an empty list all groups are
        /// hidden, the height is 94, and the radio buttons keep their earlier state, so the
        /// constructor's NY7 check remains. Call it before showing the dialog.
        /// </summary>
        public void Initialize(List<ChipFamily> sourceIcSeries, ChipFamily targetIcSeries)
        {
            InitializeEncodeMappingGroup(sourceIcSeries, targetIcSeries);
            if (sourceIcSeries.Count > 0)
            {
                ChipFamily currentIcSeries = sourceIcSeries[0];
                ApplyIcSeries(currentIcSeries);
            }
        }
        /// <summary>
        /// Uses currentIcSeries when the list contains it, otherwise falls back to the first entry
        /// like the other overload, and otherwise leaves the radio buttons unchanged.
        /// </summary>
        public void Initialize(List<ChipFamily> sourceIcSeries, ChipFamily targetIcSeries, ChipFamily currentIcSeries)
        {
            InitializeEncodeMappingGroup(sourceIcSeries, targetIcSeries);
            if (sourceIcSeries.Contains(currentIcSeries))
            {
                ApplyIcSeries(currentIcSeries);
            }
            else if (sourceIcSeries.Count > 0)
            {
                ChipFamily firstIcSeries = sourceIcSeries[0];
                ApplyIcSeries(firstIcSeries);
            }
        }
        /// <summary>
        /// Holds a two-way table between enum values and their display texts, keyed by enum type.
        /// </summary>
        private static class OptionText
        {
            private static readonly Dictionary<Type, System.Collections.IDictionary> TextCollection = new ()
            {
                {
                    typeof(VoiceEncodingAlgorithm),
                    new Dictionary<VoiceEncodingAlgorithm, string>
                    {
                        { VoiceEncodingAlgorithm.ADPCM5, "ADPCM5" },
                        { VoiceEncodingAlgorithm.MuLaw, "μ-LAW" },
                        { VoiceEncodingAlgorithm.PCM, "PCM" },
                        { VoiceEncodingAlgorithm.ADPCM, "ADPCM" }
                    }
                }
            };

            /// <summary>
            /// Finds the value's runtime type, then the value in that type's table, and returns an
            /// empty string if either is missing. A null value would throw at GetType.
            /// </summary>
            internal static string GetText<T>(T value)
            {
                if (TextCollection.ContainsKey(value.GetType()) && TextCollection[value.GetType()].Contains(value))
                {
                    return TextCollection[value.GetType()][value].ToString();
                }

                return string.Empty;
            }

            /// <summary>
            /// Performs a reverse lookup, returning the first key of T's table whose text equals
            /// value exactly. The object Equals on strings is ordinal and case-sensitive. No match,
            /// or a T without a table, returns default(T). "μ-LAW" gives MuLaw, and "ADPCM" would
            /// give ADPCM, which is why GetEncodeAlgorithm handles that text before calling here.
            /// </summary>
            internal static T? Getobject<T>(string value)
            {
                if (TextCollection.ContainsKey(typeof(T)))
                {
                    foreach (T key in TextCollection[typeof(T)].Keys.OfType<T>().Where(key => TextCollection[typeof(T)][key].Equals(value)))
                    {
                        return key;
                    }
                }

                return default;
            }
        }
    }
}
