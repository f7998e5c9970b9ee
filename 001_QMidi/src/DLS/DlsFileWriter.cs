/*
 * Declares a DLS writer type with an empty parameterless constructor.
 */
namespace Q_Midi.DLS
{
    public class DlsFileWriter
    {
        public DlsFileWriter()
        {
            
        }
    }
}
