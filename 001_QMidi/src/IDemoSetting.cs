/*
 * A named demo setting that can produce a copy through Clone.
 */
namespace Q_Midi
{
    public interface IDemoSetting
    {
        string Name { get; set; }

        IDemoSetting Clone();
    }
}
