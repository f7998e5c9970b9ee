/*
 * Two-way outcome of a conversion; Error is 0, the default value.
 */
namespace Q_Midi
{
    public enum ConvertResult
    {
        Error,
        Success,
    }
}
