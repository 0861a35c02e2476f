/*
 * Runs the view model's refresh command whenever the view loads, if its DataContext is a
 * WithdrawViewModel.
 */
using System.Windows;
using BoxFlow.App.ViewModels;

namespace BoxFlow.App.Views;

public partial class WithdrawView
{
    public WithdrawView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is WithdrawViewModel viewModel)
            viewModel.RefreshCommand.Execute(null);
    }
}
