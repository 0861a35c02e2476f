using System.Windows;
using System.Windows.Media;

namespace BoxFlow.App;

/// <summary>Значки интерфейса по имени (Themes/Icons.xaml, ключ «Icon.Имя»).</summary>
public static class Icons
{
    /// <summary>Контур значка; неизвестное или пустое имя — пустой контур.</summary>
    public static Geometry Get(string name) =>
        Application.Current?.TryFindResource("Icon." + name) as Geometry ?? Geometry.Empty;
}
