namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 介面語言
    /// </summary>
    public enum LanguageType
    {
        English,
        SimplifiedChinese,
        TraditionalChinese
    }
}
