/*
 * Contract for objects carrying read-write Focused and Selected flags.
 */
namespace Q_Midi.ViewModel
{
    public interface ICustomTreeNode
    {
        bool Focused { set; get; }
        bool Selected { set; get; }
    }
}
