namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 合成模式
    /// </summary>
    public enum SynthesizedMode
    {
        None,
        Head,
        Tail,
        HeadAndTail,
        UnKnow
    }
}
