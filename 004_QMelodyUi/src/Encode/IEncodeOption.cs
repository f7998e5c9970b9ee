namespace QMelody.Ui.Encode;

/// <summary>
/// エンコードオプション
/// </summary>
internal interface IEncodeOption
{
}
