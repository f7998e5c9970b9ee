namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 結果類型
    /// </summary>
    public enum ResultType
    {
        Success,
        Warning,
        Error
    }
}
