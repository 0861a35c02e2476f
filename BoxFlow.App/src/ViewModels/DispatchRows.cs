/*
 * Display rows for a shipment: item rows listing an open box's contents, and box rows whose
 * computed properties turn barcode, counts and mix state into UI labels.
 */
namespace BoxFlow.App.ViewModels;

/// <summary>Состав открытого короба.</summary>
public record ItemRow(string Barcode, string VendorCode, string TechSize,
                      string Title, int Quantity, string? PhotoUrl = null);

public record BoxRow(int Id, int Position, string? WbBoxBarcode,
                     int Quantity, int Articles,
                     bool ForceMix, int? MixNumber)
{
    /// <summary>Отметить/снять короб как микс-короб?</summary>
    public bool CanToggleMix => Articles == 1;
    public string MixLabel => MixNumber is int n ? $"Микс {n}" : "Микс";
    /// <summary>
    /// A MixNumber, for example 3, yields the numbered-box text. Otherwise a single-article box
    /// gets the checkbox prompt, and any other Articles value gets the empty-box text.
    /// </summary>
    public string MixHint => MixNumber is int n
        ? $"Микс-короб № {n}: на этикетке будет «КОРОБ-{n}». Подпишите короб маркером: {n}."
        : Articles == 1
            ? "Поставьте галочку, чтобы на этикетке был номер микс-короба вместо артикула"
            : "Пустой короб";
    public string Title => $"Короб {Position}";
    public string CodeText => WbBoxBarcode ?? "без ШК";
    public bool HasCode => WbBoxBarcode is not null;
    /// <summary>
    /// For example, Quantity 12 and Articles 3 give "12 шт. · 3 арт.", and zero quantity gives
    /// "пустой".
    /// </summary>
    public string Details => Quantity == 0 ? "пустой" : $"{Quantity} шт. · {Articles} арт.";
}
