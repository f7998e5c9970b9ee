/*
 * Requires implementers to expose a string Name that can be read and written.
 */
namespace Q_Midi
{
    public interface IDemoConfig
    {
        string Name { get; set; }
    }
}
