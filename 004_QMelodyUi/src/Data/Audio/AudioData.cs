/*
 * Holds the file path of one audio entry.
 */
namespace QMelody.Ui.Data.Audio
{
    public class AudioData
    {
        public string FilePath { get; set; }
    }
}
