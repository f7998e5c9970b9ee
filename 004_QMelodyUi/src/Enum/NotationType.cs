namespace QMelody.Ui.Enum
{
    /// <summary>
    /// 音符類型
    /// </summary>
    public enum NotationType
    {
        Semibreve,
        Minim,
        Crotchet,
        Quaver,
        Semiquaver,
        Demisemiquaver
    }
}
