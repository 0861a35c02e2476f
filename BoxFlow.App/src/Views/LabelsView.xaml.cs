/*
 * Code-behind for the labels view: it runs the view model's refresh once the view loads, and it
 * commits single-line text input when Enter is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BoxFlow.App.ViewModels;

namespace BoxFlow.App.Views;

public partial class LabelsView : UserControl
{
    public LabelsView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LabelsViewModel vm) vm.RefreshCommand.Execute(null);
    }

    // Enter в однострочном поле ввода сразу пишет значение в модель.
    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Multi-line boxes are skipped, so Enter still inserts a line break there.
        if (sender is TextBox { AcceptsReturn: false } box)
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }
}
