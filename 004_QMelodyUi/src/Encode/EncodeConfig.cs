/*
 * Input bag for an encoder: target IC series, output project folder and encoder-specific options.
 */
using QMelody.Ui.Encode.Option;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Encode;

internal class EncodeConfig
{
    public IcSeries IcSeries { get; set; }

    public string ProjectDir { get; set; }

    public IEncodeOption Option { get; set; }
}
