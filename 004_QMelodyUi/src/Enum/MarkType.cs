namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 標記類型
    /// </summary>
    public enum MarkType
    {
        UnKnow,
        MusicMark,
        EnvelopeMark,
        InstrumentMark,
        TimbreMark,
        CombineMark,
        QLedMark,
        QLedMarkNonOutput,
        EnvelopeLengthMark,
        BrightnessMark
    }
}
