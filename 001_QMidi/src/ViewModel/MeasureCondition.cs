namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 小节条件，PP附近出现的音符 或者 多少个拍子
    /// </summary>
    public enum MeasureCondition
    {
        Serial,
        Beat
    }
}
