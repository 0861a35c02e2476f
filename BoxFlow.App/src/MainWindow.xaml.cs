using System.Windows;

namespace BoxFlow.App;

/// <summary>
/// Главное окно над <see cref="ViewModels.MainViewModel"/>: боковое меню, шапка и экран раздела,
/// замок платного раздела, блокировка по лицензии, уведомления. Масштабируется само.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
