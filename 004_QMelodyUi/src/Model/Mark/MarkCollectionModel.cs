/*
 * Holds the set of placed marks as an observable list of InsertMarkModel items.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Mark
{
    /// <summary>
    /// 标记集合模型
    /// </summary>
    public class MarkCollectionModel : ObservableObject
    {
        /// <summary>
        /// 插入标记模型集合
        /// </summary>
        public ObservableCollection<InsertMarkModel> MarkModels
        {
            get => _markModels;
            set
            {
                _markModels = value;
                RaisePropertyChanged(nameof(MarkModels));
            }
        }

        /// <summary>
        /// Starts empty. Adding or removing marks is reported by the collection, while replacing
        /// the whole list raises MarkModels.
        /// </summary>
        private ObservableCollection<InsertMarkModel> _markModels = new ObservableCollection<InsertMarkModel>();
    }
}
