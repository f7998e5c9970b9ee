using QMelody.Ui.Encode.Result;

namespace QMelody.Ui.Encode;

/// <summary>
/// エンコーダー
/// </summary>
internal interface IEncode
{
    IEncodeResult Encode(EncodeConfig encodeConfig);
}
