/*
 * Undo record for added markers: Undo and Redo pass the same stored list to the view model's
 * matching methods, and do nothing when the view model is null.
 */
using Nyquest.Undo;
using Q_Midi.ViewModel;
using System.Collections.Generic;

namespace Q_Midi.UndoRedo
{
    public class AddMidiMarkerUndo : IUndoable
    {
        private MidiMarkEditorViewModel _vm = null;
        private List<MidMarker> _midiMarkers = null;

        public AddMidiMarkerUndo(MidiMarkEditorViewModel vm, List<MidMarker> midiMarkers)
        {
            _vm = vm;
            // The list is kept by reference, so later changes to it show up in Undo and Redo.
            _midiMarkers = midiMarkers;
        }

        public void Undo()
        {
            if (_vm != null)
            {
                _vm.UndoAddMidiMarker(_midiMarkers);
            }
        }

        public void Redo()
        {
            if (_vm != null)
            {
                _vm.RedoAddMidiMarker(_midiMarkers);
            }
        }
    }
}
