/*
 * Beat and Tick take implicit integer values 0 and 1 in declared order.
 */
namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 音符持续时长范围的选择上下限的单位
    /// </summary>
    public enum NoteIntervalUnit
    {
        Beat,
        Tick,
    }
}
