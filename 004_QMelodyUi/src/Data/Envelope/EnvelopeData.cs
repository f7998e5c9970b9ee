/*
 * Holds the file path of one envelope entry.
 */
namespace QMelody.Ui.Data.Envelope
{
    public class EnvelopeData
    {
        public string FilePath { get; set; }
    }
}
