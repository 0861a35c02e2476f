using System.Windows;
using System.Windows.Controls;

namespace BoxFlow.App.Views;

/// <summary>
/// Окно-сообщение в теме программы вместо MessageBox (его открывает AppDialog): значок, текст
/// и кнопки как у MessageBox, со своими подписями «да»/«нет» и красной кнопкой для опасного действия.
/// </summary>
public partial class AppDialogWindow : Window
{
    /// <summary>
    /// Нажатая кнопка. Закрытие окна без выбора, как и Esc, даёт результат кнопки отказа:
    /// «Отмена», если она есть, иначе «Нет», а у окна с одной кнопкой — OK.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public AppDialogWindow(string text, string caption, MessageBoxButton buttons, MessageBoxImage image,
        MessageBoxResult defaultResult, string? yesText, string? noText, bool danger)
    {
        InitializeComponent();
        Title = caption;
        MessageText.Text = text;

        // MessageBoxImage has aliases (Stop = Error, Exclamation = Warning, Asterisk = Information).
        var (icon, brush) = image switch
        {
            MessageBoxImage.Error => ("CircleX", "ErrorBrush"),
            MessageBoxImage.Warning => ("TriangleAlert", "WarningBrush"),
            MessageBoxImage.Question => ("CircleHelp", "AccentBrush"),
            MessageBoxImage.Information => ("Info", "AccentBrush"),
            _ => ("", ""),
        };
        if (icon.Length == 0) ImageIcon.Visibility = Visibility.Collapsed;
        else
        {
            ImageIcon.Data = Icons.Get(icon);
            ImageIcon.SetResourceReference(ForegroundProperty, brush);
        }

        var list = buttons switch
        {
            MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
            _ => new[] { MessageBoxResult.OK },
        };
        // The refusing button is the last one: Cancel, or No, or the single OK.
        Result = list[^1];
        // As in MessageBox, without a given default the first button takes Enter.
        var byDefault = list.Contains(defaultResult) ? defaultResult : list[0];

        foreach (var result in list)
        {
            var button = new Button
            {
                Content = result switch
                {
                    MessageBoxResult.Yes => yesText ?? "Да",
                    MessageBoxResult.No => noText ?? "Нет",
                    MessageBoxResult.Cancel => "Отмена",
                    _ => "OK",
                },
                MinWidth = 90,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = result == byDefault,
                IsCancel = result == Result,
            };
            // The first button is the affirmative one; it is red for a dangerous action.
            if (result == list[0] && list.Length > 1)
                button.SetResourceReference(StyleProperty, danger ? "DangerButton" : "AccentButton");
            // The refusing button closes the window by IsCancel and keeps the preset Result.
            if (result != Result)
                button.Click += (_, _) =>
                {
                    Result = result;
                    DialogResult = true;
                };
            ButtonsPanel.Children.Add(button);
            if (button.IsDefault) Loaded += (_, _) => button.Focus();
        }
    }
}
