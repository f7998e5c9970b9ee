namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 音色類型
    /// </summary>
    public enum PatchType
    {
        Timbre,
        Percussion
    }
}
