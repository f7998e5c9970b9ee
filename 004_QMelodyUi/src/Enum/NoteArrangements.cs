namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 音符配置方式
    /// </summary>
    public enum NoteArrangements
    {
        Dynamic,
        Static
    }
}
