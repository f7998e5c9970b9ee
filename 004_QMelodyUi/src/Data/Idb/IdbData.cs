/*
 * Holds an Idb file path and a flag marking it as current.
 */
namespace QMelody.Ui.Data.Idb
{
    public class IdbData
    {
        public string FilePath { get; set; }
        public bool IsCurrent { get; set; }
    }
}
