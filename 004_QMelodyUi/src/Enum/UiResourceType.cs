namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 介面資源的 Key
    /// </summary>
    public enum UiResourceType
    {
        Title,
        ProductName,
        Logo,
        Logo16X16
    }
}
