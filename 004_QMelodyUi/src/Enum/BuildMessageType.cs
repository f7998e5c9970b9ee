namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 建置訊息類型
    /// </summary>
    public enum BuildMessageType
    {
        Information,
        Warning,
        Error
    }
}
