namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 新專案的 IDB 來源
    /// </summary>
    public enum IdbSourceType
    {
        Default,
        New,
        Link
    }
}
