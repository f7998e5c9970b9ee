/*
 * Holds an observable list of MidNoteEvent items for an event list view, seeded in the constructor
 * with ten default-constructed events. Replacing the collection through MidNoteEvents raises a
 * change only when a different instance is assigned.
 */
using System.Collections.ObjectModel;

namespace Q_Midi.ViewModel
{
    public class EventListManagerViewModel: GalaSoft.MvvmLight.ViewModelBase
    {
        public EventListManagerViewModel()
        {
            for (int i = 0; i < 10; i++)
            {
                MidNoteEvent midNoteEvent = new MidNoteEvent();
                _midNoteEvents.Add(midNoteEvent);
            }
            RaisePropertyChanged("MidNoteEvents");
        }
        private ObservableCollection<MidNoteEvent> _midNoteEvents = new ObservableCollection<MidNoteEvent>();
        public ObservableCollection<MidNoteEvent> MidNoteEvents
        {
            get
            {
                return _midNoteEvents;
            }
            set
            {
                // A reference check: reassigning the same collection raises nothing; edits inside
                // it are reported by ObservableCollection itself.
                if (_midNoteEvents == value)
                    return;
                _midNoteEvents = value;
                RaisePropertyChanged("MidNoteEvents");
            }
        }
    }
}
