/*
 * Lists every GM program used in the loaded MIDI files, with the lowest and highest note each
 * program plays, for the Ny5B5C IC series only. On BuildInformationChanged it ignores the passed
 * results. It scans the patches of every track in UiDataService.MidiList instead, merges the note
 * range of each program in a dictionary, and publishes the entries sorted by program number. Reset
 * events clear the list in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using QMelody.Ui.Encode.Infomation;
using QMelody.Ui.Encode.Result.Midi;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.Build.Information;
using QMelody.Ui.Model.Track;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;

namespace QMelody.Ui.ViewModel;

/// <summary>
/// 楽器情報画面のビューモデルクラス
/// </summary>
public class InstrumentReferenceViewModel : ViewModelBase
{
    private ObservableCollection<GmBuildModel> _gmBuildModels = new();

    public InstrumentReferenceViewModel(UiDataService dataService)
    {
        DataService = dataService;
        dataService.BuildInformationChanged += DataService_BuildInformationChanged;
        dataService.ConvertSource += DataService_ConvertSource;
        dataService.ChangedIcSeries += DataService_ChangedIcSeries;
        dataService.ChangeProjectSource += DataService_ChangeProjectSource;
    }

    private void DataService_ChangeProjectSource(object sender)
    {
        if (GmBuildModels.Count <= 0)
        {
            return;
        }

        GmBuildModels.Clear();
        RaisePropertyChanged(nameof(GmBuildModels));
    }

    private void DataService_ChangedIcSeries(object sender, IcSeries ic)
    {
        if (GmBuildModels.Count <= 0)
        {
            return;
        }

        GmBuildModels.Clear();
        RaisePropertyChanged(nameof(GmBuildModels));
    }

    private void DataService_ConvertSource(object sender, bool isConvert)
    {
        if (!isConvert)
        {
            return;
        }

        if (GmBuildModels.Count <= 0)
        {
            return;
        }
        
        GmBuildModels.Clear();
        RaisePropertyChanged(nameof(GmBuildModels));
    }

    private void DataService_BuildInformationChanged(object sender, List<AbstractMidiResult> midiResultList)
    {
        //暫定処理　(Ny5Bにのみ対応)
        //Ic種類のチェック
        UiDataService dataService = DataService;
        // For any other IC series the handler returns at once and the current list is left
        // unchanged.
        if (dataService.IcSeries != IcSeries.Ny5B5C)
        {
            return;
        }
        
        //対象のMIDIの中で使われているGMプログラム番号と最低・最高音ピッチの情報を抽出
        ObservableCollection<MidiModel> midiModels = dataService.MidiList;
        
        //GMプログラム番号と最低・最高音ピッチの連想配列
        Dictionary<int, Tuple<int, int>> dictionry = new();
        foreach (MidiModel midi in midiModels)
        {
            foreach (TrackModel track in midi.TrackDataList)
            {
                foreach (TrackPatchModel patch in track.PatchCollection)
                {
                    int gm = patch.PatchId;
                    int max = patch.MaxNoteData.NoteNumber;
                    int min = patch.MinNoteData.NoteNumber;
                    
                    // Item1 holds the minimum note and Item2 the maximum. Because a Tuple cannot
                    // be modified, a new one is stored. For example, a program seen first with
                    // notes 60 to 72 and then with 55 to 70 ends up as 55 to 72.
                    if (dictionry.ContainsKey(gm))
                    {
                        Tuple<int, int> minMax = dictionry[gm];

                        int maxCache = minMax.Item2;
                        int minCache = minMax.Item1;
                        
                        if (max > minMax.Item2)
                        {
                            maxCache = max;
                        }

                        if (min < minMax.Item1)
                        {
                            minCache = min;
                        }

                        dictionry[gm] = new(minCache, maxCache);
                    }
                    else
                    {
                        dictionry.Add(gm, new (min, max));
                    }

                }
            }
        }

        //GMプログラム番号順に並び変え
        IOrderedEnumerable<KeyValuePair<int, Tuple<int, int>>> sortDictionary = dictionry.OrderBy(o => o.Key);

        //プロパティに代入するコレクションを作成
        ObservableCollection<GmBuildModel> collection = new();

        // The entries are visited in ascending program number.
        foreach (KeyValuePair<int, Tuple<int, int>> map in sortDictionary)
        {
            int gmNumber = map.Key;
            Tuple<int, int> maxMin = map.Value;

            // The name is taken from MidiUtils.GmPatchName indexed by the program number, so
            // PatchId must be a valid index there. Base pitch, sub patch, mode and patch data are
            // left at their defaults.
            GmBuildModel model = new()
            {
                Number = gmNumber,
                Name = MidiUtils.GmPatchName[gmNumber],
                MinPitch = MidiUtils.GetMusicAlphabet(maxMin.Item1),
                MaxPitch = MidiUtils.GetMusicAlphabet(maxMin.Item2),
            };
            
            collection.Add(model);
        }

        // Replacing the collection through the setter raises the change notification for the view.
        GmBuildModels = collection;
    }

    public UiDataService DataService { get; }

    public ObservableCollection<GmBuildModel> GmBuildModels
    {
        get => _gmBuildModels;
        set
        {
            _gmBuildModels = value;
            RaisePropertyChanged();
        }
    }
}
