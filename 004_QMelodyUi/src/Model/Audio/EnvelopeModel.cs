/*
 * Observable model of an envelope file that holds its path, point list, tempo, step and interval.
 * Each setter stores the value and raises PropertyChanged, even when the value is unchanged, so
 * bound views refresh.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using QMelody.Ui.Model.File;

using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Audio;

public class EnvelopeModel : ObservableObject, IFileModel
{
    private string _filePath;

    public string FilePath
    {
        get => _filePath;
        set
        {
            _filePath = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(FilePath));
            // FileName has no setter of its own and is derived from FilePath, so its change is
            // announced here.
            RaisePropertyChanged(nameof(FileName));
        }
    }

    /// <summary>
    /// Keeps only the last path segment, e.g. "sounds/env1.txt" gives "env1.txt".
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);

    private ObservableCollection<Point> _envelopeList = new();

    /// <summary>
    /// Replacing the collection raises EnvelopeList; adds and removes inside it are reported by
    /// ObservableCollection itself.
    /// </summary>
    public ObservableCollection<Point> EnvelopeList
    {
        get => _envelopeList;
        set
        {
            _envelopeList = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(EnvelopeList));
        }
    }


    private int _tempo;

    public int Tempo
    {
        get => _tempo;
        set
        {
            _tempo = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(Tempo));
        }
    }

    private int _step;

    public int Step
    {
        get => _step;
        set
        {
            _step = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(Step));
        }
    }


    private int _interval;

    public int Interval
    {
        get => _interval;
        set
        {
            _interval = value;
            // プロパティ変更通知
            RaisePropertyChanged(nameof(Interval));
        }
    }
}
