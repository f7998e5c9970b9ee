/*
 * Backs a dialog for choosing a free patch number and a name for a new patch. The constructor
 * turns a count and a list of taken numbers into the numbers the user can pick. Picking a number
 * fills in a suggested name from MidiUtils. Typed name characters are filtered, and OK closes the
 * dialog with a true result.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using System.Windows.Input;
using System.Linq;

namespace QMelody.Ui.ViewModel
{
    public class AddPatchViewModel : ViewModelBase
    {
        private DialogService DialogService { get; } = new DialogService();

        /// <summary>
        /// Defaults to a timbre patch with nothing taken and 128 numbers, so the list is 0 to 127
        /// and 0 is selected.
        /// </summary>
        public AddPatchViewModel() : this(PatchType.Timbre, new List<int>(), 128) { }

        public AddPatchViewModel(PatchType type, List<int> disableIndexList, int maxCount)
        {
            PatchType initType = type;
            List<int> listIndex = disableIndexList;

            List<int> numberList = new List<int>();

            // Keeps each number from 0 to maxCount - 1 that is not in disableIndexList. For
            // example, maxCount 4 with {0, 2} taken leaves {1, 3}, and a maxCount of zero or less
            // gives an empty list.
            for (int i = 0; i < maxCount; i++)
            {
                if (!listIndex.Any(n => n == i))
                {
                    numberList.Add(i);
                }
            }

            // SelectIndex holds a patch number, not a list position: the first free number, or -1
            // when every number is taken.
            int index = numberList.Count == 0 ? -1 : numberList.FirstOrDefault();

            // PatchType must be set before SelectIndex, because the SelectIndex setter reads it to
            // look up the name.
            PatchType = initType;
            TitleName = EnumHelp.GetString(PatchType);
            NumberList = numberList;
            SelectIndex = index;
        }

        public PatchType PatchType { get; set; }

        private List<int> _numberList;

        public List<int> NumberList
        {
            get { return _numberList; }
            set
            {
                _numberList = value;
                RaisePropertyChanged("NumberList");
            }
        }

        private string _titleName;

        public string TitleName
        {
            get { return _titleName; }
            set
            {
                _titleName = value;
                RaisePropertyChanged("TitleName");
            }
        }

        private int _selectIndex;

        public int SelectIndex
        {
            get { return _selectIndex; }
            set
            {
                _selectIndex = value;
                // Each selection change overwrites PatchName with the name MidiUtils gives for
                // this type and number, so a name typed earlier is replaced.
                PatchName = MidiUtils.GetIdbPatchName(PatchType, value);
                RaisePropertyChanged("SelectIndex");
            }
        }

        private string _patchName;

        public string PatchName
        {
            get { return _patchName; }
            set
            {
                _patchName = value;
                RaisePropertyChanged("PatchName");
            }
        }

        private RelayCommand<TextCompositionEventArgs> _previewNameTextInputCommand;

        public ICommand PreviewNameTextInputCommand
        {
            get { return _previewNameTextInputCommand ?? (_previewNameTextInputCommand = new RelayCommand<TextCompositionEventArgs>(PatchNameTextInput)); }
        }

        private void PatchNameTextInput(TextCompositionEventArgs e)
        {
            // Typed text is rejected if any character is not a word character (letter, digit or
            // underscore) or a hyphen.
            Regex re = new Regex(@"[^\w-]+");
            if (re.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }


        #region Command Button click

        private RelayCommand<Window> _okBtnCommand;

        public ICommand OkButtonCommand
        {
            get { return _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick)); }
        }

        private void OkClick(Window e)
        {
            Window window = e;
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return true; a null window is ignored.
            if (window != null) window.DialogResult = true;
        }
        #endregion Command Button click
    }
}
