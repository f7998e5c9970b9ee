/*
 * Displays the conversion error and warning messages sent by UiDataService, filtered by the
 * IsError and IsWarning toggles. The full, unfiltered list is kept in BuildMessageSource. The
 * bound BuildMessageCollection is a filtered copy that UpdateMessage rebuilds whenever new
 * messages arrive or a toggle changes. A project source change or IC series change clears both
 * lists, and a conversion start empties the source list and clears the displayed list if it has
 * items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using QMelody.Ui.Encode.Result;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Build;
using QMelody.Ui.Service;

namespace QMelody.Ui.ViewModel;

/// <summary>
/// エラーリスト表示ダイアログのビューモデルクラス
/// </summary>
public class ErrorListViewModel : ViewModelBase
{
    /// <summary>
    /// Both filters start enabled, so errors and warnings are shown at first.
    /// </summary>
    private bool _isError = true;
    private bool _isWarning = true;
    
    private ObservableCollection<BuildMessageModel> _buildMessageCollection = new();
    /// <summary>
    /// The unfiltered list, which the view never binds to directly.
    /// </summary>
    private ObservableCollection<BuildMessageModel> BuildMessageSource { get; set; } = new();

    public ErrorListViewModel(UiDataService dataService)
    {
        DataService = dataService;
        dataService.ConvertSource += DataService_ConvertSource;
        dataService.ConvertErrorMessageChanged += DataService_ConvertErrorMessageChanged;
        dataService.ChangedIcSeries += DataService_ChangedIcSeries;
        dataService.ChangeProjectSource += DataService_ChangeProjectSource;
    }

    private void DataService_ChangeProjectSource(object sender)
    {
        // The check looks at the source list, not the displayed one, so an empty source means
        // neither list is touched.
        if (BuildMessageSource.Count <= 0)
        {
            return;
        }

        BuildMessageSource.Clear();
        
        BuildMessageCollection.Clear();
        RaisePropertyChanged(nameof(BuildMessageCollection));
    }

    private void DataService_ChangedIcSeries(object sender, IcSeries ic)
    {
        if (BuildMessageSource.Count <= 0)
        {
            return;
        }

        BuildMessageSource.Clear();
        
        BuildMessageCollection.Clear();
        RaisePropertyChanged(nameof(BuildMessageCollection));
    }

    private void DataService_ConvertErrorMessageChanged(object sender, List<MessageResult> messageList)
    {
        ObservableCollection<BuildMessageModel> collection = new();

        // OrderBy is stable, so messages with the same ResultType keep their incoming order. The
        // groups are ordered by the underlying values of ResultType.
        foreach (MessageResult message in messageList
                     .OrderBy(i => i.ResultType)
                     .ToList())
        {
            BuildMessageModel model = new()
            {
                FileName = message.FileName,
                Beat = message.Beat,
                Meas = message.Meas,
                Message = message.Message,
                MidiTrack = message.Track,
                Tick = message.Tick,
                Type = ConvertMessageType(message.ResultType),
            };
            
            collection.Add(model);
        }

        // Replaces the unfiltered list wholesale and then rebuilds the displayed copy from it.
        BuildMessageSource = collection;
        UpdateMessage();
    }

    /// <summary>
    /// Success and any value not listed here map to Information.
    /// </summary>
    private BuildMessageType ConvertMessageType(ResultType type)
    {
        switch (type)
        {
            case ResultType.Error:
                return BuildMessageType.Error;
            
            case ResultType.Warning:
                return BuildMessageType.Warning;
            
            case ResultType.Success:
            default:
                return BuildMessageType.Information;
        }
    }

    private void DataService_ConvertSource(object sender, bool isConvert)
    {
        if (!isConvert)
        {
            return;
        }

        // The source list is emptied on every conversion start. The displayed list is cleared and
        // notified only when it has items.
        BuildMessageSource.Clear();

        if (BuildMessageCollection.Count <= 0)
        {
            return;
        }

        BuildMessageCollection.Clear();
        RaisePropertyChanged(nameof(BuildMessageCollection));
    }

    public UiDataService DataService { get; }

    public bool IsError
    {
        get => _isError;
        set
        {
            // Assigning the current value returns early, which avoids a needless rebuild and
            // notification.
            if (_isError == value)
            {
                return;
            }
            
            _isError = value;

            // The filtered list is rebuilt before the toggle itself is announced.
            UpdateMessage();
            
            RaisePropertyChanged(nameof(IsError));
        }
    }
    
    public bool IsWarning
    {
        get => _isWarning;
        set
        {
            if (_isWarning == value)
            {
                return;
            }
            
            _isWarning = value;
            
            UpdateMessage();
            
            RaisePropertyChanged(nameof(IsWarning));
        }
    }
    
    public ObservableCollection<BuildMessageModel> BuildMessageCollection
    {
        get => _buildMessageCollection;
        set
        {
            _buildMessageCollection = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Takes a snapshot of the source list first. Setting the bound property to null raises a
    /// change so the view drops the old list, and then a newly filtered collection is assigned.
    /// Information always passes, Error only while IsError is set, and Warning only while IsWarning
    /// is set. For example, with IsWarning false, [Error, Warning, Information] displays Error and
    /// Information.
    /// </summary>
    private void UpdateMessage()
    {
        List<BuildMessageModel> messages = BuildMessageSource.ToList();
        BuildMessageCollection = null;

        ObservableCollection<BuildMessageModel> collection = new();

        foreach (BuildMessageModel message in messages)
        {
            BuildMessageType buildType = message.Type;
            // A true value means the message is kept in the displayed list.
            bool isSkap = false;

            if (buildType == BuildMessageType.Error && IsError)
            {
                isSkap = true;
            }
        
            if (buildType == BuildMessageType.Warning && IsWarning)
            {
                isSkap = true;
            }
        
            if (buildType == BuildMessageType.Information)
            {
                isSkap = true;
            }
            
            if (isSkap)
            {
                collection.Add(message);
            }
        }

        BuildMessageCollection = collection;
    }
}
