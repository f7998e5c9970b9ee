/*
 * Event argument types reporting a conversion or build outcome: a success flag that starts true,
 * plain text messages and MessageResult errors. BuildQcEventArgs also carries a QC file path,
 * empty until set.
 */
using System;
using System.Collections.Generic;
using QMelody.Ui.Encode.Result;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Audio;
using Application = System.Windows.Application;

namespace QMelody.Ui.Service;

public class ConvertEventArgs : EventArgs
{
    public bool Result { get; set; } = true;
    public List<string> ConvertMessages { get; set; } = [];
    public List<MessageResult> ErrorMessages { get; set; } = [];
};

public class BuildQcEventArgs : EventArgs
{
    public string QcFilePath { get; set; } = string.Empty;
    public bool Result { get; set; } = true;
    public List<string> ConvertMessages { get; set; } = [];
    public List<MessageResult> ErrorMessages { get; set; } = [];
};
