/*
 * Turns the MIDI encode results published by UiDataService into a bindable tree of file, GM
 * program and patch models, and empties that tree when the IC series or the project source
 * changes. The constructor subscribes every handler to the shared data service, so this view model
 * changes only in response to its events. BuildInformationChanged builds a fresh collection and
 * swaps it in through the property setter. The reset handlers clear the current collection in
 * place and raise the change notification themselves.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using GalaSoft.MvvmLight;
using QMelody.Ui.Encode.Infomation;
using QMelody.Ui.Encode.Result.Midi;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Build.Information;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;

namespace QMelody.Ui.ViewModel;

/// <summary>
/// ビルド情報画面のビューモデルクラス
/// </summary>
public class BuildInformationViewModel : ViewModelBase
{
    private ObservableCollection<MidiBuildModel> _buildInformation = new();

    public BuildInformationViewModel(UiDataService dataService)
    {
        DataService = dataService;
        DataService.ConvertSource += DataService_ConvertSource;
        DataService.BuildInformationChanged += DataService_BuildInformationChanged;
        DataService.ChangedIcSeries += DataService_ChangedIcSeries;
        DataService.ChangeProjectSource += DataService_ChangeProjectSource;
    }

    private void DataService_ChangeProjectSource(object sender)
    {
        // When there is nothing to clear, this returns early and raises no notification.
        if (BuildInformation.Count <= 0)
        {
            return;
        }

        BuildInformation.Clear();

        // Clearing drops the references to the old build models before a collection is forced. The
        // explicit notification is needed because the same instance stays assigned, so the setter
        // never runs.
        System.GC.Collect();
        RaisePropertyChanged(nameof(BuildInformation));
    }

    /// <summary>
    /// Resets exactly like a project source change.
    /// </summary>
    private void DataService_ChangedIcSeries(object sender, IcSeries ic)
    {
        if (BuildInformation.Count <= 0)
        {
            return;
        }

        //ここまで来たらビルド情報を解放
        BuildInformation.Clear();
        System.GC.Collect();
        RaisePropertyChanged(nameof(BuildInformation));
    }

    private void DataService_BuildInformationChanged(object sender, List<AbstractMidiResult> midiResultList)
    {
        //一時リスト作成
        ObservableCollection<MidiBuildModel> collection = new();

        foreach (AbstractMidiResult midiResult in midiResultList)
        {
            //暫定のためNy5B専用
            if (midiResult is not Ny5BcMidiResult resultList)
            {
                // This stops the loop at the first result that is not a Ny5BcMidiResult and drops
                // every later result, even Ny5Bc ones. For example, the results [Ny5Bc, other,
                // Ny5Bc] yield only one file entry.
                break;
            }

            List<GmEncodeData> encode = resultList.GmDataList;
            if (encode.Count <= 0)
            {
                // A file with no GM data gets no entry at all.
                continue;
            }


            //GMプログラム情報を作成
            ObservableCollection<GmBuildModel> gmDatas = new();
            foreach (GmEncodeData gm in encode)
            {
                //パッチ情報を作成
                List<PatchEncodeData> patchList = gm.PatchList;
                ObservableCollection<PatchBuildModel> patchDatas = new();
                foreach (PatchEncodeData patch in patchList)
                {
                    // Copies only the name, sample rate and ROM size of each patch.
                    PatchBuildModel pm = new()
                    {
                        Name = patch.Name,
                        SampleRate = patch.SampleRate,
                        RomSize = patch.RomSize,
                    };

                    patchDatas.Add(pm);
                }

                //GM情報を作成
                GmBuildModel model = new()
                {
                    Number = gm.Number,
                    Name = gm.Name,
                    SubPatch = gm.SubPatch,
                    PatchDatas = patchDatas,
                    BasePitch = MidiUtils.GetMusicAlphabet(gm.BasePitch),
                    MaxPitch = MidiUtils.GetMusicAlphabet(gm.MaxPitch),
                    MinPitch = MidiUtils.GetMusicAlphabet(gm.MinPitch),
                    Mode = gm.Mode,
                };

                gmDatas.Add(model);
            }

            //ファイル情報を作成
            MidiBuildModel fileModel = new()
            {
                FileName = Path.GetFileName(midiResult.MidiData.FilePath),
                GmDatas = gmDatas,
                RomSize = midiResult.RomSize,
            };

            // The entry shows only the file name part of the MIDI path, taken with
            // Path.GetFileName, next to the ROM size of the whole result.
            collection.Add(fileModel);
        }
        
        //プロパティに反映
        BuildInformation?.Clear();
        // The previous collection is emptied before it is replaced, so any binding still holding
        // it sees it empty. The setter then raises the change notification for the new collection.
        BuildInformation = collection;
        System.GC.Collect();
    }
    

    /// <summary>
    /// A conversion start leaves the build information alone. It stays until the next build result
    /// or reset event.
    /// </summary>
    private void DataService_ConvertSource(object sender, bool isConvert)
    {
    }

    public UiDataService DataService { get; }

    /// <summary>
    /// The setter raises PropertyChanged on every assignment, without comparing the old and new
    /// values.
    /// </summary>
    public ObservableCollection<MidiBuildModel> BuildInformation
    {
        get => _buildInformation;
        set
        {
            _buildInformation = value;
            RaisePropertyChanged();
        }
    }
}
