namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 插入標記的方法
    /// </summary>
    public enum MarkMethodType
    {
        BySingleNote,
        ByNoteWithMute,
        ByNoteWithoutMute,
        ByPitch,
        ByBeat
    }
}
