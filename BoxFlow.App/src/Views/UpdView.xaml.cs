/*
 * Accepts files dropped onto the view and passes the first path to the view model's LoadAsync.
 */
using System.Windows;
using BoxFlow.App.ViewModels;

namespace BoxFlow.App.Views;

/// <summary>
/// Файл УПД можно перетащить в окно — загружается первый из перетащенных файлов
/// </summary>
public partial class UpdView
{
    public UpdView()
    {
        InitializeComponent();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor, and other data is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not UpdViewModel viewModel)
            return;

        // A drop is ignored unless the DataContext is an UpdViewModel and at least one path is
        // present.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            await viewModel.LoadAsync(paths[0]);
    }
}
