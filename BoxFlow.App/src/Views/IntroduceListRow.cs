/*
 * Wraps a MarkingJournalRow as an observable table row for the introduce-into-circulation view.
 * Update copies the journal fields and works out State from the introduction flag and the document
 * id. Only rows that are not introduced can be checked. The same instance can be refreshed by
 * calling Update again.
 */
using System.Windows;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.App.Views;

/// <summary>Состояние кода для ввода в оборот: не введён, документ отправлен, в обороте.</summary>
public enum IntroduceState { NotIntroduced, Sent, Introduced }

/// <summary>Строка таблицы марок для отображения и выбора в режиме ввода в оборот.</summary>
public partial class IntroduceListRow : ObservableObject
{
    public IntroduceListRow(MarkingJournalRow r)
    {
        // The constructor goes through Update, so a new row and a refreshed row are mapped the
        // same way.
        Update(r);
    }

    public int Id { get; private set; }
    public string VendorCode { get; private set; } = "";
    public string Size { get; private set; } = "";
    public string Gtin { get; private set; } = "";
    public string Serial { get; private set; } = "";
    public DateTime ImportedAt { get; private set; }
    public DateTime? PrintedAt { get; private set; }

    [ObservableProperty]
    private string _czStatusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText), nameof(CanCheck))]
    private IntroduceState _state;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>Марка ещё не введена и не отправлена — её можно пометить.</summary>
    public bool CanCheck => State == IntroduceState.NotIntroduced;

    public string StateText => State switch
    {
        IntroduceState.Introduced => "✓ В обороте",
        IntroduceState.Sent => "Отправлен, ЧЗ проверяет…",
        _ => "Не введён",
    };

    public void Update(MarkingJournalRow r)
    {
        Id = r.Id;
        VendorCode = r.VendorCode;
        Size = r.Size;
        Gtin = r.Gtin;
        Serial = r.Serial;
        ImportedAt = r.ImportedAt;
        PrintedAt = r.PrintedAt;
        CzStatusText = r.CzStatusText;
        // An introduced row is Introduced whatever its IntroduceDocId. For example, IsIntroduced
        // false with a document id set gives Sent, and with no id gives NotIntroduced.
        State = !r.IsIntroduced
            ? (r.IntroduceDocId == null ? IntroduceState.NotIntroduced : IntroduceState.Sent)
            : IntroduceState.Introduced;

        // After a refresh moves a row to Sent or Introduced, its check is cleared so it cannot
        // stay among the selected rows.
        if (!CanCheck)
            IsChecked = false;
    }
}
