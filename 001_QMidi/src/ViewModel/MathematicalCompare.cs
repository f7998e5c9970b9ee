/*
 * Comparison choices: at least, exactly equal to, or at most a value.
 */
namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 数学比较的符号
    /// </summary>
    public enum MathematicalCompare
    {
        IsMoreThanOrEqualTo,
        IsEqualTo,
        IsLessThanOrEqualTo
    }
}
