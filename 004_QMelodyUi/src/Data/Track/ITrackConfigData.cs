namespace QMelody.Ui.Data.Track
{
    /// <summary>
    /// IC 系列的音軌設定
    /// </summary>
    public interface ITrackConfigData
    {
    }
}
