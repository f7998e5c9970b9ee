/*
 * Undo and redo history kept as two stacks whose top is the last element. Add pushes a new entry
 * and empties the redo stack, since a fresh change invalidates undone steps. Undo and Redo move
 * the top entry between stacks, run it, and record it in UndoRedoData. Both lists are observable,
 * so each move ends by rebuilding them with Clear and AddRange, producing Reset notifications for
 * bound views.
 */
using QMelody.Ui.Model.UndoRedo.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QMelody.Ui.Model.UndoRedo;

public class UndoRedoManager
{
    private RangeObservableCollection<IUndoRedo>? _undoList;
    private RangeObservableCollection<IUndoRedo>? _redoList;
    private int? _maxLimit;

    public RangeObservableCollection<IUndoRedo> UndoList
    {
        get => _undoList ??= new RangeObservableCollection<IUndoRedo>();
        private set => _undoList = value;
    }

    public RangeObservableCollection<IUndoRedo> RedoList
    {
        get => _redoList ??= new RangeObservableCollection<IUndoRedo>();
        private set => _redoList = value;
    }

    public void Add(IUndoRedo instance)
    {
        if (instance == null)
        {
            throw new ArgumentNullException(nameof(instance));
        }

        UndoList.Add(instance);
        RedoList.Clear();
        TrimUndoList();
    }

    // nullableじゃないと設定が保持されません。
    public int? MaximumUndoLimit
    {
        get => _maxLimit;
        set
        {
            if (value is < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            _maxLimit = value;
            TrimUndoList();
        }
    }

    private void TrimUndoList()
    {
        // A null or zero limit means unlimited; only positive limits trim. With a limit of 3 and
        // five entries, the two oldest, taken from index 0, are removed.
        if (_maxLimit is not > 0)
        {
            return;
        }

        while (_maxLimit.Value < UndoList.Count)
        {
            UndoList.RemoveAt(0);
        }
    }

    public bool CanUndo => UndoList.Count > 0;

    public bool CanRedo => RedoList.Count > 0;

    public void ClearAll()
    {
        UndoList.Clear();
        RedoList.Clear();
    }

    public IUndoRedo? UndoRedoData { get; private set; }

    public void Undo()
    {
        if (UndoList.Count <= 0)
        {
            return;
        }

        // The target goes to the end of the redo snapshot, so the next Redo picks it first.
        var target = UndoList.Last();
        UndoList.RemoveAt(UndoList.Count - 1);
        // 現在のリザルト
        var nRedoList = RedoList.ToList();
        nRedoList.Add(target);

        var nUndoList = UndoList.ToList();

        target.Undo();
        UndoRedoData = target;

        UpdateRedoList(nRedoList);
        UpdateUndoList(nUndoList);
    }

    public void Redo()
    {
        if (RedoList.Count <= 0)
        {
            return;
        }

        var target = RedoList.Last();
        var nUndoList = UndoList.ToList();
        nUndoList.Add(target);
        RedoList.RemoveAt(RedoList.Count - 1);
        // 現在のリザルト
        var nRedoList = RedoList.ToList();

        target.Redo();
        UndoRedoData = target;

        UpdateRedoList(nRedoList);
        UpdateUndoList(nUndoList);
    }

    /// <summary>
    /// Replaces the contents with the given sequence; the snapshot is a separate list, so clearing
    /// RedoList first does not empty it.
    /// </summary>
    private void UpdateRedoList(IEnumerable<IUndoRedo> redoList)
    {
        RedoList.Clear();
        RedoList.AddRange(redoList);
    }

    private void UpdateUndoList(IEnumerable<IUndoRedo> undoList)
    {
        UndoList.Clear();
        UndoList.AddRange(undoList);
    }
}
