/*
 * ObservableCollection that batches changes and marshals change events to the thread that created
 * it. AddRange and Remove(IEnumerable) silence per-item events while looping, then raise a single
 * Reset when the input was non-empty. For example, adding three items yields one Reset instead of
 * three Add events. Events raised from another thread are sent synchronously through the captured
 * Dispatcher at DataBind priority.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace QMelody.Ui.Model.UndoRedo;

public class RangeObservableCollection<T> : ObservableCollection<T>
{
    public RangeObservableCollection()
    {
        // Captures the dispatcher of the constructing thread, so events are later delivered on
        // that thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public void AddRange(IEnumerable<T> list)
    {
        if (list == null)
        {
            throw new ArgumentNullException(nameof(list));
        }

        _suppressNotifications = true;

        foreach (var item in list)
        {
            Add(item);
        }

        _suppressNotifications = false;

        if (list.Count() > 0)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Reset
            ));
        }
    }

    public void Remove(IEnumerable<T> list)
    {
        if (list == null)
        {
            throw new ArgumentNullException(nameof(list));
        }

        _suppressNotifications = true;

        foreach (var item in list)
        {
            Remove(item);
        }

        _suppressNotifications = false;

        if (list.Count() > 0)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Reset
            ));
        }
    }

    /// <summary>
    /// Only CollectionChanged is silenced; the Count and indexer PropertyChanged events from the
    /// base class still fire for each item.
    /// </summary>
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (!_suppressNotifications)
        {
            if (_dispatcher != null && _dispatcher.CheckAccess())
            {
                base.OnCollectionChanged(e);
            }
            else
            {
                _dispatcher?.Invoke(DispatcherPriority.DataBind, new SendOrPostCallback(a =>
                {
                    base.OnCollectionChanged((NotifyCollectionChangedEventArgs)a!);
                }), e);
            }
        }
    }

    private Dispatcher _dispatcher;
    private bool _suppressNotifications;
}
