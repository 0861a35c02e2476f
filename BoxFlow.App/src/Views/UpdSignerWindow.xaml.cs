/*
 * A modal dialog edits a UPD signer. Ask pre-fills the four boxes from the given signer, checks
 * the required fields on OK, and returns a new signer with trimmed values, or null if the dialog
 * is cancelled.
 */
using System.Windows;
using BoxFlow.Core.Edo;

namespace BoxFlow.App.Views;

/// <summary>
/// Ручной ввод подписанта УПД: фамилия, имя, отчество и должность.
/// </summary>
public partial class UpdSignerWindow
{
    private UpdSignerWindow(UpdSigner value)
    {
        InitializeComponent();

        LastNameBox.Text = value.LastName;
        FirstNameBox.Text = value.FirstName;
        MiddleNameBox.Text = value.MiddleName;
        PositionBox.Text = value.Position;

        // Focus goes to the position box with its text selected, so typing replaces the position
        // directly.
        Loaded += (_, _) =>
        {
            PositionBox.Focus();
            PositionBox.SelectAll();
        };
    }

    /// <summary>Введённый подписант; null — отменили</summary>
    public static UpdSigner? Ask(UpdSigner value)
    {
        var window = new UpdSignerWindow(value) { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() != true)
            return null;

        return new UpdSigner(
            window.LastNameBox.Text.Trim(),
            window.FirstNameBox.Text.Trim(),
            window.MiddleNameBox.Text.Trim(),
            window.PositionBox.Text.Trim());
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // The middle name is optional, and whitespace-only text counts as empty. Example: an empty
        // last name and position give "Заполните фамилию, должность."
        var empty = new (string value, string name)[]
            {
                (LastNameBox.Text, "фамилию"),
                (FirstNameBox.Text, "имя"),
                (PositionBox.Text, "должность"),
            }
            .Where(x => string.IsNullOrWhiteSpace(x.value))
            .Select(x => x.name)
            .ToList();

        if (empty.Count > 0)
        {
            ErrorText.Text = "Заполните " + string.Join(", ", empty) + ".";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Setting DialogResult closes the dialog and makes ShowDialog return true, which lets Ask
        // build the signer.
        DialogResult = true;
    }
}
