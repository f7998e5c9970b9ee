/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Q_Midi.ViewModel
{
    public class ViewModelService
    {
        public ViewModelService()
        {
            
        }
    }

}
