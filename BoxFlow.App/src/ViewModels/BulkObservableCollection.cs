using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace BoxFlow.App.ViewModels;

/// <summary>
/// Коллекция, которая заменяет всё содержимое одним событием Reset
/// вместо отдельного события на каждый элемент.
/// </summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Items is changed directly so no per-item events fire; the single Reset at the end
        // replaces them.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer name that WPF bindings listen on to re-read indexed values.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
