/*
 * View-model helpers: a minimum-duration await, and a collection that batches its change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace selvino.ViewModels
{
    public static class Utilities
    {
        /// <summary>
        /// Completes once both the task and the delay have finished. For example, a 200 ms call
        /// with a 1 s minimum ends after about 1 s, and a 3 s call after about 3 s.
        /// </summary>
        public static async Task MinimumTimeToComplete(this Task functionToAwait, TimeSpan minDelay)
        {
            await Task.WhenAll(functionToAwait, Task.Delay(minDelay));
        }
    }

    public class ObservableCollectionFast<T> : ObservableCollection<T>
    {
        public ObservableCollectionFast()
        {
        }

        public ObservableCollectionFast(IEnumerable<T> collection) : base(collection)
        {
        }

        public ObservableCollectionFast(List<T> list) : base(list)
        {
        }

        /// <summary>
        /// Adds through Items, which raises no per-item events, then signals one Reset. So 100
        /// items cause one CollectionChanged instead of 100, and an empty range still raises all
        /// three events.
        /// </summary>
        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range)
                Items.Add(item);

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(
                new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        public void Reset(IEnumerable<T> range)
        {
            Items.Clear();
            AddRange(range);
        }
    }
}
