using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BoxFlow.App.Views;

/// <summary>
/// Значок: контур <see cref="Data"/> на поле 24×24, линией цвета <c>Foreground</c> толщиной 2
/// со скруглёнными концами. Шаблон — в Themes/Styles.xaml; размер задают Width и Height.
/// </summary>
public class Icon : Control
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon), new PropertyMetadata(null));

    /// <summary>Контур значка, обычно из <see cref="Icons.Get"/>.</summary>
    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }
}
