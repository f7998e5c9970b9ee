namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 音符约束，持续时长 或者 到下一个音符的间距
    /// </summary>
    public enum NoteCondition
    {
        Duration,
        Interval
    }
}
