/*
 * Undo/redo record for a batch of marks added to or removed from a MidiModel. Redo repeats the
 * recorded action and Undo applies its inverse. Both keep two stores in step: the marker events in
 * the MIDI database and the MarkCollection. Only Add and Remove are handled; any other
 * NotifyCollectionChangedAction makes both methods do nothing. Marks are processed in list order
 * in every case.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Service;

namespace QMelody.Ui.Model.UndoRedo.Data;

internal class UndoRedoMarkListData : IUndoRedo
{
    /// <summary>
    /// The mark list is held by reference, so later edits to that list change what Undo and Redo
    /// replay.
    /// </summary>
    public UndoRedoMarkListData(object sender, MidiModel model, List<MarkModel> markList,
        NotifyCollectionChangedAction action, string name)
    {
        Sender = sender;
        Name = name;
        MidiModel = model;
        MarkList = markList;
        Action = action;
    }

    public string Name { get; }

    public object Sender { get; }

    public MidiModel MidiModel { get; }
    public List<MarkModel> MarkList { get; set; }
    public NotifyCollectionChangedAction Action { get; }

    public void Redo()
    {
        var midi = MidiModel;
        var list = MarkList;
        switch (Action)
        {
            case NotifyCollectionChangedAction.Add:
                foreach (var t in list)
                {
                    // A mark whose converted string is null or empty gets no database event but is
                    // still added to MarkCollection, so such marks live only in the collection.
                    var newMarkString = MarkService.ConvertMarkString(t);
                    if (!string.IsNullOrEmpty(newMarkString))
                    {
                        midi.DataBase.InsertMarkerEvent(newMarkString, t.AbsoluteTime);
                    }

                    midi.MarkCollection.Add(t);
                }

                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (var t in list)
                {
                    var newMarkString = MarkService.ConvertMarkString(t);
                    if (!string.IsNullOrEmpty(newMarkString))
                    {
                        midi.DataBase.RemoveMarkerEvent(newMarkString, t.AbsoluteTime);
                    }

                    midi.MarkCollection.Remove(t);
                }

                break;
        }
    }

    public void Undo()
    {
        var midi = MidiModel;
        var list = MarkList;
        switch (Action)
        {
            // Undoing an add removes each mark's database event, matched by its string and
            // AbsoluteTime, then drops the mark from the collection.
            case NotifyCollectionChangedAction.Add:
                foreach (var t in list)
                {
                    var newMarkString = MarkService.ConvertMarkString(t);
                    if (!string.IsNullOrEmpty(newMarkString))
                    {
                        midi.DataBase.RemoveMarkerEvent(newMarkString, t.AbsoluteTime);
                    }

                    midi.MarkCollection.Remove(t);
                }

                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (var t in list)
                {
                    var newMarkString = MarkService.ConvertMarkString(t);
                    if (!string.IsNullOrEmpty(newMarkString))
                    {
                        midi.DataBase.InsertMarkerEvent(newMarkString, t.AbsoluteTime);
                    }

                    midi.MarkCollection.Add(t);
                }

                break;
        }
    }
}
