using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;

namespace BoxFlow.App.Services;

/// <summary>
/// Тема и масштаб интерфейса. Палитра — словари цветов с одинаковыми ключами; смена темы
/// заменяет подключённые словари ресурсов. Масштаб диалогов — <c>LayoutTransform</c>
/// поверх содержимого окна.
/// </summary>
public static class ThemeManager
{
    public static AppTheme Current { get; private set; } = AppTheme.Light;

    public static event Action? ScaleChanged;

    /// <summary>Масштаб UI: 1.0, 1.15, 1.3 или 1.5.</summary>
    public static double Scale { get; private set; } = 1.0;

    /// <summary>
    /// Snaps to the nearest step at about the midpoints: 1.2 gives 1.15 and 1.45 gives 1.5;
    /// anything under 1.07, including zero, negative and NaN, gives 1.0.
    /// </summary>
    public static double NormalizeScale(double value) =>
        value >= 1.40 ? 1.50
        : value >= 1.22 ? 1.30
        : value >= 1.07 ? 1.15
        : 1.0;

    public static void Apply(AppTheme theme)
    {
        Current = theme;
        var name = typeof(ThemeManager).Assembly.GetName().Name;
        var merged = Application.Current.Resources.MergedDictionaries;
        // Clearing drops every merged dictionary, not only theme ones; on a key conflict a later
        // dictionary wins over an earlier one.
        merged.Clear();
        merged.Add(New($"Palette.{theme}.xaml"));
        merged.Add(New("Icons.xaml"));
        merged.Add(New("Styles.xaml"));

        ResourceDictionary New(string file) =>
            new() { Source = new Uri($"/{name};component/Themes/{file}", UriKind.Relative) };
    }

    public static void SetScale(double scale)
    {
        // Handlers read the normalized Scale, not the raw argument.
        Scale = NormalizeScale(scale);
        ScaleChanged?.Invoke();
    }

    /// <summary>
    /// Вызывается один раз из App: каждому загружаемому окну задаёт фон, кисть текста и размер
    /// шрифта по умолчанию, оформление заголовка и масштаб диалогов.
    /// Главное окно масштабируется в MainWindow — его здесь не трогаем.
    /// </summary>
    public static void HookWindows()
    {
        // The class handler fires for every Window that loads; registering twice would run all of
        // this twice.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)((sender, _) =>
        {
            if (sender is not Window window) return;

            // Only values the window didn't set locally are filled in, so explicit XAML settings
            // win.
            if (Application.Current.TryFindResource("TextBrush") is Brush text
                && window.ReadLocalValue(TextElement.ForegroundProperty) == DependencyProperty.UnsetValue)
                window.Foreground = text;
            // Без фона палитры окно осталось бы системно-белым под светлым текстом тёмной темы.
            if (window.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                window.SetResourceReference(Control.BackgroundProperty, "WindowBrush");

            if (window.ReadLocalValue(Control.FontSizeProperty) == DependencyProperty.UnsetValue)
                window.FontSize = 14;

            // Привязка к пикселям и экранный режим текста.
            window.UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);

            // Loaded comes after the HWND exists, so the handle is normally available here.
            ApplyTitleBar(window);
            if (window is not MainWindow) ScaleDialog(window);
        }));
    }

    private static void ScaleDialog(Window window)
    {
        // At 1.0 nothing changes; content that isn't a FrameworkElement stays unscaled.
        if (Scale <= 1.001 || window.Content is not FrameworkElement root) return;

        root.LayoutTransform = new ScaleTransform(Scale, Scale);

        var work = SystemParameters.WorkArea;
        // A NaN size means size-to-content, which already follows the transformed content.
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width * Scale, work.Width);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height * Scale, work.Height);
        // An infinite MaxHeight means no limit, so it is left alone.
        if (!double.IsInfinity(window.MaxHeight)) window.MaxHeight = Math.Min(window.MaxHeight * Scale, work.Height);
        window.MinWidth = Math.Min(window.MinWidth * Scale, work.Width);
        window.MinHeight = Math.Min(window.MinHeight * Scale, work.Height);

        // Размер изменился — заново центрируем окно по владельцу.
        if (window.Owner is { } owner
            && window.WindowStartupLocation == WindowStartupLocation.CenterOwner
            && owner.WindowState == WindowState.Normal
            && !double.IsNaN(window.Width))
        {
            // Clamped only at the work area's left and top, so the title bar stays on screen.
            window.Left = Math.Max(work.Left, owner.Left + (owner.ActualWidth - window.Width) / 2);

            if (!double.IsNaN(window.Height))
                window.Top = Math.Max(work.Top, owner.Top + (owner.ActualHeight - window.Height) / 2);
        }
    }
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Тёмный заголовок окна в тёмной теме. Сначала атрибут 20 (<c>DWMWA_USE_IMMERSIVE_DARK_MODE</c>),
    /// при ошибке — 19 для старых сборок Windows 10; без dwmapi заголовок остаётся системным.
    /// </summary>
    private static void ApplyTitleBar(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            var dark = Current == AppTheme.Dark ? 1 : 0;
            // A non-zero HRESULT from attribute 20 triggers a retry with 19.
            if (DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, 19, ref dark, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Заголовок остаётся системным.
        }
    }
}
