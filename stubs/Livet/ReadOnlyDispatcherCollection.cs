// Stand-in for Livet (MVVM library, not served by NuGet here): only the members the wizard calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;

namespace Livet
{
    /// <summary>
    /// The dispatcher of the UI thread, set by the application at start.
    /// </summary>
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; set; }
    }

    public static class ViewModelHelper
    {
        /// <summary>
        /// A read-only list of the converted items of aSource that follows its changes.
        /// </summary>
        public static ReadOnlyDispatcherCollection<TViewModel> CreateReadOnlyDispatcherCollection<TModel, TViewModel>(
            ObservableCollection<TModel> aSource, Func<TModel, TViewModel> aConverter, Dispatcher aDispatcher)
        {
            var result = new ReadOnlyDispatcherCollection<TViewModel>(aDispatcher,
                aItems => aItems.Cast<TModel>().Select(aConverter).ToList(),
                () => aSource.Select(aConverter).ToList());
            NotifyCollectionChangedEventHandler handler = (s, e) => result.OnSourceChanged(e);
            aSource.CollectionChanged += handler;
            result.Detach = () => aSource.CollectionChanged -= handler;
            return result;
        }
    }

    /// <summary>
    /// Converted items of a source collection; adds, removes and resets of the source are applied
    /// and raised as CollectionChanged on the given dispatcher.
    /// </summary>
    public class ReadOnlyDispatcherCollection<T> : ReadOnlyCollection<T>, INotifyCollectionChanged, IDisposable
    {
        private readonly Dispatcher _dispatcher;
        private readonly Func<IList, List<T>> _convert;
        private readonly Func<List<T>> _convertAll;

        internal Action Detach;

        internal ReadOnlyDispatcherCollection(Dispatcher aDispatcher, Func<IList, List<T>> aConvert, Func<List<T>> aConvertAll)
            : base(aConvertAll())
        {
            _dispatcher = aDispatcher;
            _convert = aConvert;
            _convertAll = aConvertAll;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        internal void OnSourceChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_dispatcher == null || _dispatcher.CheckAccess())
            {
                Apply(e);
            }
            else
            {
                _dispatcher.Invoke(new Action(() => Apply(e)));
            }
        }

        private void Apply(NotifyCollectionChangedEventArgs e)
        {
            var list = (List<T>)Items;
            NotifyCollectionChangedEventArgs args;
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                List<T> added = _convert(e.NewItems);
                list.InsertRange(e.NewStartingIndex, added);
                args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added, e.NewStartingIndex);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                List<T> removed = list.GetRange(e.OldStartingIndex, e.OldItems.Count);
                list.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
                args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, e.OldStartingIndex);
            }
            else
            {
                // Replace, move and reset rebuild the whole list
                list.Clear();
                list.AddRange(_convertAll());
                args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            }
            CollectionChanged?.Invoke(this, args);
        }

        public void Dispose()
        {
            Detach?.Invoke();
            Detach = null;
        }
    }
}
