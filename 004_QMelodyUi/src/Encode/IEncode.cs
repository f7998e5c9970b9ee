namespace QMelody.Ui.Encode;

/// <summary>
/// エンコーダー
/// </summary>
internal interface IEncode
{
}
