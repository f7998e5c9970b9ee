/*
 * Supplies a dialog that replaces a patch with the list of patch models to choose from, the patch
 * being replaced, that patch's display name and the current choice. Assigning the list selects its
 * first entry. Assigning the original patch copies its display name into its own property. The OK
 * command closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Model.Instrument;

namespace QMelody.Ui.ViewModel
{
    public class ChangePatchDialogViewModel:ViewModelBase
    {
        /// <summary>
        /// List raises no change notifications, so edits to its contents are not seen by the view
        /// unless the property is reassigned.
        /// </summary>
        private List<PatchModel> _patchModelList = new List<PatchModel>();
        private PatchModel _selectPatchModel;
        private PatchModel _originalPatchModel;
        private string _originalDisplayName;
        private RelayCommand<Window> _okBtnCommand;

        /// <summary> 
        /// PatchModelList
        /// </summary>
        public List<PatchModel> PatchModelList
        {
            get => _patchModelList;
            set
            {
                _patchModelList = value;
                // The selection resets whenever the list is replaced. For example, assigning [A,
                // B] selects A even if B was selected before. An empty or null list gives a null
                // selection.
                SelectPatchModel = value?.FirstOrDefault();
                RaisePropertyChanged(nameof(PatchModelList));
            }
        }

        /// <summary> 
        /// 初始化乐器配置模型
        /// </summary>
        public PatchModel OriginalPatchModel
        {
            get => _originalPatchModel;
            set
            {
                _originalPatchModel = value;
                // The name is copied at assignment, so later changes to the model's DisplayName do
                // not show here. A null original gives an empty string.
                OriginalDisplayName = value == null ? string.Empty : value.DisplayName;
                RaisePropertyChanged(nameof(OriginalPatchModel));
            }
        }

        /// <summary> 
        /// 初始化显示名称
        /// </summary>
        public string OriginalDisplayName
        {
            get => _originalDisplayName;
            set
            {
                _originalDisplayName = value;
                RaisePropertyChanged(nameof(OriginalDisplayName));
            }
        }

        /// <summary> 
        /// SelectPatchModel
        /// </summary>
        public PatchModel SelectPatchModel
        {
            get => _selectPatchModel;
            set
            {
                _selectPatchModel = value;
                RaisePropertyChanged(nameof(SelectPatchModel));
            }
        }

        public ICommand OkButtonCommand => _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick, false));

        private void OkClick(Window e)
        {
            // Closes the dialog with a true result; a null window leaves it open.
            if (e != null) e.DialogResult = true;
        }
    }
}
