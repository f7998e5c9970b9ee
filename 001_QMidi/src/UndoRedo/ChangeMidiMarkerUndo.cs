/*
 * Undo record for changing one marker: Undo and Redo both pass the old and then the new marker to
 * the view model's matching method, and do nothing when the view model is null.
 */
using Nyquest.Undo;
using Q_Midi.ViewModel;

namespace Q_Midi.UndoRedo
{
    public class ChangeMidiMarkerUndo : IUndoable
    {
        private MidiMarkEditorViewModel _vm = null;
        private MidMarker _oldMidiMarker = null;
        private MidMarker _newMidiMarker = null;

        public ChangeMidiMarkerUndo(MidiMarkEditorViewModel vm, MidMarker oldMidiMarker, MidMarker newMidiMarker)
        {
            _vm = vm;
            _oldMidiMarker = oldMidiMarker;
            // Both markers are kept by reference, so later changes to them show up in Undo and
            // Redo.
            _newMidiMarker = newMidiMarker;
        }

        public void Undo()
        {
            if (_vm != null)
            {
                _vm.UndoChangeMidiMarker(_oldMidiMarker, _newMidiMarker);
            }
        }

        public void Redo()
        {
            if (_vm != null)
            {
                _vm.RedoChangeMidiMarker(_oldMidiMarker, _newMidiMarker);
            }
        }
    }
}
