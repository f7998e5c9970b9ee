namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 訊息資源的 Key
    /// </summary>
    public enum MessageType
    {
        M0001,
        M0003,
        M0004,
        M0007,
        M0008,
        M0009,
        M0010,
        M0011,
        M0012,
        M0014,
        M0015,
        M0016,
        M0017,
        M0019,
        M0021,
        M0022,
        M0023,
        M0024,
        M0025,
        M0101,
        M0102,
        M0103
    }
}
