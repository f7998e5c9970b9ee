/*
 * Holds one title string, set at construction and read-only from outside.
 */
namespace Q_Midi.Model
{
    public class DataItem
    {
        public DataItem(string title)
        {
            Title = title;
        }

        public string Title
        {
            get; 
            private set;
        }
    }
}
