namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 時基
    /// </summary>
    public enum TimeBaseType
    {
        Ms1024,
        Ms2048,
        Ms4096
    }
}
