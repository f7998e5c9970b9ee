/*
 * Shows a chip series' marks as a sorted list and records which items the user deletes or edits.
 * InitializeModel copies each MarkModel into a MarkListItemModel, keeping the original in Source.
 * The DataGrid's selection-changed command stores the grid's live SelectedItems collection; Delete
 * is enabled for one or more selected rows and Edit only for exactly one. Delete moves the
 * selected items from MarkItemCollection into DeleteMarkList. Edit opens InsertMarkDialog in edit
 * mode and, if the user confirms, writes colour, number and output pin back to the item and
 * appends it to EditMarkList.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Tools;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using QMelody.Ui.View;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// Mark列表View Model
    /// </summary>
    public class MarkListDialogViewModel : ViewModelBase
    {
        #region [自定义字段]

        RelayCommand<SelectionChangedEventArgs> _selectionMarkItemsChangedCommand;
        RelayCommand _deleteMarkCommand;
        RelayCommand _editMarkCommand;
        RelayCommand<Window> _okBtnCommand;
        /// <summary>
        /// Replaced wholesale by InitializeModel; the delete path only removes from it.
        /// </summary>
        ObservableCollection<MarkListItemModel> _markItemCollection = new ObservableCollection<MarkListItemModel>();

        #endregion

        #region [Service]
        /// <summary>
        /// UI Dialog Service
        /// </summary>
        private DialogService DialogService { get; } = new DialogService();

        #endregion

        #region [构造函数]

        /// <summary>
        /// 构造函数
        /// </summary>
        public MarkListDialogViewModel(List<MarkModel> markList, IcSeries icType)
        {
            // Kept so the edit path can give InsertMarkDialogViewModel the same series when it
            // looks up mark numbers.
            IcSeries = icType;
            InitializeModel(markList);
        }

        #endregion

        #region [Field]

        /// <summary>
        /// IC机种
        /// </summary>
        public IcSeries IcSeries { get; set; }

        /// <summary>
        /// 删除的Mark列表
        /// </summary>
        public List<MarkListItemModel> DeleteMarkList { get; private set; } = new List<MarkListItemModel>();

        /// <summary>
        /// 编辑的Mark列表
        /// </summary>
        public List<MarkListItemModel> EditMarkList { get; private set; } = new List<MarkListItemModel>();

        /// <summary>
        /// Mark列表
        /// </summary>
        public ObservableCollection<MarkListItemModel> MarkItemCollection
        {
            get
            {
                return _markItemCollection;
            }
            set
            {
                _markItemCollection = value;
                RaisePropertyChanged("MarkItemCollection");
            }
        }

        /// <summary>
        /// 选择的项目
        /// </summary>
        public IList SelectMarkItems { get; set; }

        #endregion

        #region [按鈕Event]
        /// <summary>
        /// SelectionMarkItems Command
        /// </summary>
        public ICommand SelectionMarkItemsChangedCommand
        {
            get
            {
                if (_selectionMarkItemsChangedCommand == null)
                    _selectionMarkItemsChangedCommand = new RelayCommand<SelectionChangedEventArgs>(
                        execute: e => SelectMarkItemsChangeEvent(e)
                        , keepTargetAlive: false);

                return _selectionMarkItemsChangedCommand;
            }
        }

        /// <summary>
        /// 編集 Mark Command
        /// </summary>
        public ICommand EditMarkCommand
        {
            get
            {
                // The Edit button's enabled state follows CanEditMark, so EditMarkClick only runs
                // when exactly one row is selected.
                if (_editMarkCommand == null)
                    _editMarkCommand = new RelayCommand(
                        execute: () => EditMarkClick()
                        , canExecute: () => CanEditMark());

                return _editMarkCommand;
            }
        }

        /// <summary>
        /// 刪除 Mark Command
        /// </summary>
        public ICommand DeleteMarkCommand
        {
            get
            {
                if (_deleteMarkCommand == null)
                    _deleteMarkCommand = new RelayCommand(
                        execute: () => DeleteMarkClick()
                        , canExecute: () => CanDeleteMark());

                return _deleteMarkCommand;
            }
        }

        /// <summary>
        /// 確定按鈕 Command
        /// </summary>
        public ICommand OkButtonCommand
        {
            get
            {
                if (_okBtnCommand == null)
                    _okBtnCommand = new RelayCommand<Window>(
                        execute: e => OkClick(e)
                        , keepTargetAlive: false);

                return _okBtnCommand;
            }
        }

        /// <summary>
        /// 選擇MarkItems Event
        /// </summary>
        private void SelectMarkItemsChangeEvent(SelectionChangedEventArgs e)
        {
            // The command is only acted on when it was raised by a DataGrid; any other source
            // leaves SelectMarkItems as it was.
            var dataGrid = e.Source as DataGrid;
            if (dataGrid == null) return;
            SelectMarkItems = dataGrid.SelectedItems;
        }

        /// <summary>
        /// 判断删除按钮是否可用
        /// </summary>
        private bool CanDeleteMark()
        {
            // For example, 0 selected rows disables Delete and 3 enable it.
            return SelectMarkItems != null && SelectMarkItems.Count > 0;
        }

        /// <summary>
        /// 刪除Mark
        /// </summary>
        private void DeleteMarkClick()
        {
            // Removing rows from MarkItemCollection also removes them from the grid's
            // SelectedItems, which SelectMarkItems references, so the selection is copied to a
            // list before the loop changes it.
            var list = SelectMarkItems.Cast<MarkListItemModel>().ToList();
            foreach (var item in list)
            {
                MarkItemCollection.Remove(item);
                DeleteMarkList.Add(item);
            }
        }

        /// <summary>
        /// 判断编辑按钮是否可用
        /// </summary>
        private bool CanEditMark()
        {
            return SelectMarkItems != null && SelectMarkItems.Count == 1;
        }

        /// <summary>
        /// 編輯Mark Event
        /// </summary>
        private void EditMarkClick()
        {
            // CanEditMark guarantees that exactly one item is selected, so index 0 is that item.
            var markItem = SelectMarkItems[0] as MarkListItemModel;
            var icSeries = IcSeries;
            if (markItem == null) return;
            MarkService markService = new MarkService();

            MarkType markType = markItem.Type;
            Brush markColor = markItem.MarkColor;
            int number = markItem.Index;
            // The output pin choices come from the service, not from the item; the item supplies
            // only the preselected pin.
            List<int> outputList = markService.GetOutputPinList();
            int outputPin = markItem.OutputPin;
            int trackIndex = markItem.TrackIndex;

            // A one-entry type list keeps the dialog on the item's own type; a MusicMark item is
            // offered only MusicMark.
            List<MarkType> markTypeList = new List<MarkType> { markType };
            // The initializer runs after the constructor, so the cloned colour replaces the blue
            // default that UpdateColorList set. Cloning keeps colour changes made in the dialog
            // off the item's brush until the user confirms.
            InsertMarkDialogViewModel viewModel = new InsertMarkDialogViewModel(markType, markTypeList, icSeries, true)
            {
                OutputPinList = outputList,
                SelectColor = (Brush)markColor.Clone(),
                SelectTrackIndex = trackIndex,
                SelectOutputPin = outputPin,
            };

            // Must come after construction, because the SelectMarkType setter in the constructor
            // preselected the first number. This picks the entry whose Index matches the item, or
            // null if none does.
            viewModel.SelectMarkNumber = viewModel.MarkNumberList.FirstOrDefault((i => i.Index == number));
            var showDialog = this.DialogService.ShowDialog<InsertMarkDialog>(this, viewModel, true);
            // Cancelling or closing the dialog returns false or null. In that case the item is
            // left unchanged and is not added to EditMarkList.
            if (showDialog != true) return;

            // Cloned again so the item and the dialog's view model do not share a brush.
            markItem.MarkColor = (Brush)viewModel.SelectColor.Clone();
            markItem.Index = viewModel.SelectMarkNumber.Index;
            markItem.OutputPin = viewModel.SelectOutputPin;

            EditMarkList.Add(markItem);
        }

        /// <summary>
        /// 確定按鈕Event
        /// </summary>
        private void OkClick(Window e)
        {
            var view = e;
            if (view == null) return;

            view.DialogResult = true;
        }

        #endregion

        #region [自定义Function]

        /// <summary>
        /// 初始化Model
        /// </summary>
        private void InitializeModel(List<MarkModel> modelList)
        {
            // Sorted by track, then mark index, then absolute time. For example, two track-0 marks
            // with Index 2 and 1 list the Index 1 mark first, whatever their times.
            var orderList = modelList.OrderBy(e => e.TrackIndex)
                .ThenBy(e => e.Index)
                .ThenBy(e => e.AbsoluteTime);

            ObservableCollection<MarkListItemModel> markItemList = new ObservableCollection<MarkListItemModel>();

            foreach (var item in orderList)
            {
                MarkListItemModel markItem = new MarkListItemModel
                {
                    Beat = item.Beat,
                    Measure = item.Measure,
                    Source = item,
                    AbsoluteTime = item.AbsoluteTime,
                    Index = item.Index,
                    MarkColor = item.MarkColor,
                    OutputPin = item.OutputPin,
                    Tick = item.Tick,
                    TrackIndex = item.TrackIndex,
                    Type = item.Type
                };

                markItemList.Add(markItem);
            }

            // Assigned once after the loop, so the grid gets one collection change instead of one
            // per item.
            MarkItemCollection = markItemList;
        }

        #endregion
    }
}
