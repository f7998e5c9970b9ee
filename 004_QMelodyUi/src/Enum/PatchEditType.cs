namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 音色編輯模式
    /// </summary>
    public enum PatchEditType
    {
        None,
        Envelope,
        Wave
    }
}
