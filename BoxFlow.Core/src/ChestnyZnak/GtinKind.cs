namespace BoxFlow.Core.ChestnyZnak;

/// <summary>
/// Чей GTIN. Хранится числом (BarcodeGtin.Kind), новые значения — только в конец;
/// порядок значит «лучше» — выбирается наименьший.
/// </summary>
public enum GtinKind
{
    /// <summary>GTIN зарегистрирован на наш ИНН — своё производство.</summary>
    Our = 0,
    /// <summary>Ввозим сами.</summary>
    Import = 1,
    /// <summary>Купленный товар — только перемаркировка.</summary>
    Bought = 2,
    /// <summary>По данным ЧЗ владелец GTIN — другой ИНН.</summary>
    NotOurs = 3,
    Unknown = 4,
}
