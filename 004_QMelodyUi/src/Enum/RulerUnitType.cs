namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 尺規刻度單位
    /// </summary>
    public enum RulerUnitType
    {
        Number,
        Percentage,
        AbsolutePercentage
    }
}
