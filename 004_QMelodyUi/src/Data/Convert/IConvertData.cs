namespace QMelody.Ui.Data.Convert
{
    /// <summary>
    /// IC 系列的變換設定
    /// </summary>
    public interface IConvertData
    {
    }
}
