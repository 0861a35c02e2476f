/*
 * The Save click passes the token from the password box to the view model and clears the box only
 * when the save succeeds.
 */
using System.Windows;
using BoxFlow.App.ViewModels;

namespace BoxFlow.App.Views;

public partial class SettingsView
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (await ((SettingsViewModel)DataContext).SaveAsync(TokenBox.Password))
            TokenBox.Clear();
    }
}
