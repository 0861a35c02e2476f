/*
 * Code-behind of a view whose add button opens the settings screen.
 */
namespace BoxFlow.App.Views;

public partial class NoCabinetView
{
    public NoCabinetView()
    {
        InitializeComponent();
    }

    private void OnAddClick(object sender, System.Windows.RoutedEventArgs e)
        => Services.AppNav.Go(Services.AppNav.Settings);
}
