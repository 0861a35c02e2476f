/*
 * Lets the user pick which introduction drafts to submit and set a production date, in a modal
 * dialog. Ask wraps each draft in an IntroduceRow, shows the window, and returns null unless
 * OnSubmit accepted. OnSubmit checks the selection and date, calls Apply on each chosen row, and
 * asks for confirmation. Ask then returns the drafts of rows that are both checked and allowed,
 * together with the date.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BoxFlow.App.Services;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.Views;

// Ввод в оборот напечатанных кодов своего производства: производитель — участник с ИНН из сертификата.
public partial class IntroduceWindow : Window
{
    private readonly IReadOnlyList<IntroduceRow> _rows;

    private IntroduceWindow(IReadOnlyList<IntroduceDraft> drafts, string inn, bool sandbox)
    {
        InitializeComponent();
        // The row list is kept so that Ask can still read each row's Include flag after the dialog
        // has closed.
        _rows = drafts.Select(d => new IntroduceRow(d)).ToList();
        Rows.ItemsSource = _rows;
        ProductionDate.SelectedDate = DateTime.Today;
        Intro.Text = "Напечатанные коды своего производства. Участник, производитель и собственник — " +
                     $"ИНН {inn} (из сертификата).";
        SandboxNote.Visibility = sandbox ? Visibility.Visible : Visibility.Collapsed;
    }

    public static (IReadOnlyList<IntroduceDraft> Drafts, DateTime Date)? Ask(
        IReadOnlyList<IntroduceDraft> drafts, string inn, bool sandbox)
    {
        var win = new IntroduceWindow(drafts, inn, sandbox) { Owner = Application.Current.MainWindow };
        // ShowDialog returns true only when OnSubmit set DialogResult, so cancelling or closing
        // the window yields null.
        if (win.ShowDialog() != true) return null;
        // This uses the same filter as OnSubmit, and SelectedDate is non-null because OnSubmit
        // refuses to accept without a date.
        return (win._rows.Where(r => r.Include && r.CanInclude).Select(r => r.Draft).ToList(),
                win.ProductionDate.SelectedDate!.Value);
    }

    private void OnSubmit(object sender, RoutedEventArgs e)
    {
        Error.Text = "";
        var chosen = _rows.Where(r => r.Include && r.CanInclude).ToList();
        if (chosen.Count == 0) { Error.Text = "Отметьте товары для ввода в оборот."; return; }
        // A missing date is rejected, and tomorrow is the latest date allowed: if today is the
        // 10th, the 11th passes and the 12th fails.
        if (ProductionDate.SelectedDate is not { } date || date > DateTime.Today.AddDays(1))
        {
            Error.Text = "Укажите дату производства (не позже завтрашнего дня)."; return;
        }

        foreach (var r in chosen)
        {
            // The loop stops at the first row whose Apply returns a message, and rows before it
            // have already been applied.
            var why = r.Apply();
            if (why != null) { Error.Text = why; return; }
        }

        // Counts codes across all chosen drafts, so drafts with 30 and 20 codes give 50 in the
        // prompt.
        var total = chosen.Sum(r => r.Draft.Codes.Count);
        var ok = AppDialog.Show(
            $"Ввести в оборот {total} кодов? Документ подписывается вашей УКЭП и отправляется в Честный знак.",
            "Ввод в оборот", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (ok != MessageBoxResult.Yes) return;

        DialogResult = true;
    }
}
