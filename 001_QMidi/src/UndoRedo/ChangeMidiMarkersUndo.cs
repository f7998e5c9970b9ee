/*
 * Undo record for replacing a set of markers: Undo and Redo both pass the old and then the new
 * list to the view model's matching method, and do nothing when the view model is null.
 */
using Nyquest.Undo;
using Q_Midi.ViewModel;
using System.Collections.Generic;

namespace Q_Midi.UndoRedo
{
    public class ChangeMidiMarkersUndo : IUndoable
    {
        private MidiMarkEditorViewModel _vm = null;
        private List<MidMarker> _oldMidiMarkers;
        private List<MidMarker> _newMidiMarkers;

        public ChangeMidiMarkersUndo(MidiMarkEditorViewModel vm, List<MidMarker> oldMidiMarkers, List<MidMarker> newMidiMarkers)
        {
            _vm = vm;
            _oldMidiMarkers = oldMidiMarkers;
            // Both lists are kept by reference, so later changes to them show up in Undo and Redo.
            _newMidiMarkers = newMidiMarkers;
        }

        public void Undo()
        {
            if (_vm != null)
            {
                _vm.UndoChangeMidiMarkers(_oldMidiMarkers, _newMidiMarkers);
            }
        }

        public void Redo()
        {
            if (_vm != null)
            {
                _vm.RedoChangeMidiMarkers(_oldMidiMarkers, _newMidiMarkers);
            }
        }
    }
}
