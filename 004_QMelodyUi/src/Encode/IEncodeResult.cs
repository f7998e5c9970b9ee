namespace QMelody.Ui.Encode;

/// <summary>
/// エンコードの結果
/// </summary>
public interface IEncodeResult
{
}
