/*
 * Editing tool states; Select is 0 and the default.
 */
namespace Q_Midi
{
    public enum EditMode
    {
        Select,
        Pencil,
    }
}
