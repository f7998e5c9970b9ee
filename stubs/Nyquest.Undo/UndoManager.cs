// Stand-in for the maker's Nyquest.Undo library: an undo/redo history of edits.
using System.Collections.Generic;

namespace Nyquest.Undo
{
    /// <summary>
    /// An edit that can be taken back and done again.
    /// </summary>
    public interface IUndoable
    {
        void Undo();

        void Redo();
    }

    /// <summary>
    /// Keeps the edits done (up to a capacity) to undo them, newest first, and the undone ones to redo them;
    /// a new edit drops what could be redone.
    /// </summary>
    public class UndoManager
    {
        private readonly int _capacity;
        private readonly LinkedList<IUndoable> _undoList = new LinkedList<IUndoable>();
        private readonly Stack<IUndoable> _redoStack = new Stack<IUndoable>();

        public UndoManager(int capacity)
        {
            _capacity = capacity;
        }

        public bool CanUndo
        {
            get { return _undoList.Count > 0; }
        }

        public bool CanRedo
        {
            get { return _redoStack.Count > 0; }
        }

        /// <summary>
        /// Records an edit that has been done.
        /// </summary>
        public void Push(IUndoable undoable)
        {
            _undoList.AddLast(undoable);
            if (_undoList.Count > _capacity)
            {
                _undoList.RemoveFirst();
            }
            _redoStack.Clear();
        }

        public void Undo()
        {
            if (!CanUndo)
            {
                return;
            }
            IUndoable undoable = _undoList.Last.Value;
            _undoList.RemoveLast();
            undoable.Undo();
            _redoStack.Push(undoable);
        }

        public void Redo()
        {
            if (!CanRedo)
            {
                return;
            }
            IUndoable undoable = _redoStack.Pop();
            undoable.Redo();
            _undoList.AddLast(undoable);
        }
    }
}
