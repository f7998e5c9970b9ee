/*
 * Holds the values edited in the conversion settings dialog: the IsAdSrSmooth flag, the
 * destination path and the time base. It also closes the dialog through the OK command. The
 * defaults are smoothing on, an empty path and TimeBaseType.Ms2048. Both commands are created on
 * first access and cached. The browse command fills DestinationPath from a save-file dialog run by
 * this view model's own DialogService.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Infomation.DialogInfo;
using QMelody.Ui.Service;

namespace QMelody.Ui.ViewModel;

/// <summary>
/// 変換設定ダイアログのビューモデルクラス
/// </summary>
public class ConvertSettingDialogViewModel : ViewModelBase
{
    private RelayCommand<System.Windows.Window> _okBtnCommand;
    private RelayCommand _convertDestinationCommand;
    private bool _isAdSrSmooth = true;
    private string _destinationPath = string.Empty;
    private TimeBaseType _timeBase = TimeBaseType.Ms2048;
    
    private DialogService DialogService { get; } = new();

    /// <summary>
    /// 変換設定ダイアログのビューモデルのコンストラクタ
    /// </summary>
    public ConvertSettingDialogViewModel()
    {
    }

    /// <summary>
    /// 後続音休符の8n曲前調整をするかどうかの真偽値
    /// </summary>
    public bool IsAdSrSmooth
    {
        get => _isAdSrSmooth;
        set
        {
            _isAdSrSmooth = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// "変換先"のテキストボックスに入力されているファイルパス
    /// </summary>
    public string DestinationPath
    {
        get => _destinationPath;
        set
        {
            _destinationPath = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// "変換タイム"のテキストボックスに入力されているタイムベースのタイプ
    /// </summary>
    public TimeBaseType TimeBase
    {
        get => _timeBase;
        set
        {
            _timeBase = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// 変換先ファイルの"参照"ボタンをクリック時に実行されるコマンド
    /// </summary>
    public ICommand ConvertDestinationCommand
    {
        // The command is built once on first read and reused after that.
        get { return _convertDestinationCommand ?? (_convertDestinationCommand = new RelayCommand(ConvertDestinationClick)); }
    }

    /// <summary>
    /// 変換設定ダイアログに表示している"OK"ボタンをクリック時に実行されるコマンド
    /// </summary>
    public ICommand OkButtonCommand
    {
        get { return _okBtnCommand ?? (_okBtnCommand = new RelayCommand<System.Windows.Window>(OkClick)); }
    }

    /// <summary>
    /// 変換先ファイルの"参照"ボタンをクリック時に実行されるメソッド
    /// </summary>
    private void ConvertDestinationClick()
    {
        SaveFileInfo fileInfo = new SaveFileInfo
        {
            Filter = "MD2 File (*.md2)|*.md2",
            Title = "Convert Destination",
        };

        // If the dialog returns false, DestinationPath stays unchanged. On success only the first
        // returned path is used.
        if (!DialogService.SaveFileDialog(this, fileInfo, out List<string> paths))
        {
            return;
        }

        DestinationPath = paths[0];
    }

    /// <summary>
    /// 変換設定ダイアログに表示している"OK"ボタンをクリック時に実行されるメソッド
    /// </summary>
    private void OkClick(System.Windows.Window window)
    {
        // The command parameter is the dialog window itself. Without one, the click does nothing.
        if (window == null)
        {
            return;
        }

        // For a window opened with ShowDialog, setting DialogResult closes it and makes ShowDialog
        // return true. The caller then reads the settings from this view model.
        window.DialogResult = true;
    }
}
