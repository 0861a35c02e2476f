/*
 * A modal prompt with one text field, owned by the main window. Ask builds the prompt, shows it,
 * and returns the typed text only when OK set DialogResult to true. Closing it any other way
 * returns null.
 */
using System.Windows;

namespace BoxFlow.App.Views;

/// <summary>Простое окно одного текстового поля с кнопками сохранить/отмена.</summary>
public partial class TextPromptWindow
{
    private TextPromptWindow(string title, string label, string value, string okText)
    {
        InitializeComponent();
        Title = title;
        OkButton.Content = okText;
        LabelText.Text = label;
        InputBox.Text = value;
        // Focus and select-all wait for Loaded, so typing replaces the prefilled value.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>Показывает окно; при сохранении возвращает введённое значение.</summary>
    public static string? Ask(string title, string label, string value = "", string okText = "Сохранить")
    {
        var dlg = new TextPromptWindow(title, label, value, okText)
        {
            Owner = Application.Current.MainWindow
        };
        return dlg.ShowDialog() == true ? dlg.InputBox.Text : null;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }
}
