/*
 * Appends a batch of items to an observable collection and announces it with one Reset
 * notification instead of one Add event per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Velveren.Common
{
    /// <summary>
    /// ObservableCollection с добавлением набора элементов одним событием Reset
    /// </summary>
    public class ExtendedObservableCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            // Adding through Items raises no events; Count, the indexer and Reset are then
            // reported once, even when items is empty.
            foreach (var item in items) Items.Add(item);
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
