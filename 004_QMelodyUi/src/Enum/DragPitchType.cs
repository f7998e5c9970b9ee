namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 拖動按鍵類型
    /// </summary>
    public enum DragPitchType
    {
    }
}
