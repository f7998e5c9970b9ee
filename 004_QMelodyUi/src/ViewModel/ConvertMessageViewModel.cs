/*
 * Collects the conversion message strings sent by UiDataService into a bound list of message
 * models. New messages are appended to the existing collection, so they accumulate across events.
 * The list is cleared only by a conversion start, an IC series change or a project source change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Convert;
using QMelody.Ui.Service;

namespace QMelody.Ui.ViewModel;

/// <summary>
/// 変換メッセージ画面のビューモデルクラス
/// </summary>
public class ConvertMessageViewModel : ViewModelBase
{
    private ObservableCollection<ConvertMessageModel> _messageCollection = new();

    public ConvertMessageViewModel(UiDataService dataService)
    {
        DataService = dataService;
        DataService.ConvertMessageChanged += DataService_ConvertMessageChanged;
        DataService.ConvertSource += DataService_ConvertSource;
        DataService.ChangeProjectSource += DataService_ChangeProjectSource;
        DataService.ChangedIcSeries += DataService_ChangedIcSeries;
    }

    private void DataService_ChangedIcSeries(object sender, IcSeries ic)
    {
        // An empty list is left alone and raises no notification.
        if (MessageCollection.Count <= 0)
        {
            return;
        }

        MessageCollection.Clear();
        RaisePropertyChanged(nameof(MessageCollection));
    }

    private void DataService_ChangeProjectSource(object sender)
    {
        if (MessageCollection.Count <= 0)
        {
            return;
        }
        
        MessageCollection.Clear();
        RaisePropertyChanged(nameof(MessageCollection));
    }

    private void DataService_ConvertSource(object sender, bool isConvert)
    {
        // Only a conversion start (isConvert true) clears the old messages. A false value keeps
        // them.
        if (!isConvert)
        {
            return;
        }

        if (MessageCollection.Count <= 0)
        {
            return;
        }
        
        MessageCollection.Clear();
        RaisePropertyChanged(nameof(MessageCollection));
    }

    private void DataService_ConvertMessageChanged(object sender, List<string> messageList)
    {
        // Messages are appended to the live collection rather than replacing it, so the
        // ObservableCollection raises its own add notifications and earlier messages stay. Each
        // string becomes one model, in the order received.
        ObservableCollection<ConvertMessageModel> collection = MessageCollection;

        foreach (string message in messageList)
        {
            ConvertMessageModel model = new()
            {
                Message = message,
            };

            collection.Add(model);
        }
    }

    private UiDataService DataService { get; set; }
    
    public ObservableCollection<ConvertMessageModel> MessageCollection
    {
        get => _messageCollection;
        set
        {
            _messageCollection = value;
            RaisePropertyChanged();
        }
    }
}
