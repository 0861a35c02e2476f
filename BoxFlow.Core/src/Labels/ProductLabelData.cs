namespace BoxFlow.Core.Labels;

/// <summary>Данные для печати ярлыка размера.</summary>
/// <param name="Barcode">Штрихкод (GTIN, 13 цифр).</param>
/// <param name="VendorCode">Артикул продавца.</param>
/// <param name="NmId">Артикул WB.</param>
/// <param name="Title">Наименование.</param>
/// <param name="Brand">Бренд.</param>
/// <param name="Subject">Категория (предмет).</param>
/// <param name="Color">Цвет.</param>
/// <param name="Size">Русский размер.</param>
/// <param name="Characteristics">Все характеристики карточки,
/// например Состав/Страна/Плотность; без бренда/импортёра/логотипа.</param>
/// <param name="MarkingCode">Код маркировки Честного знака КИЗ для DataMatrix этикетки; "" — маркировки нет.</param>
/// <param name="LabelNo">Порядковый номер ярлыка в партии (бейдж в левом нижнем углу). null — не печатать.</param>
public record ProductLabelData(
    string Barcode,
    string VendorCode,
    long NmId,
    string Title,
    string Brand,
    string Subject,
    string Color,
    string Size,
    IReadOnlyDictionary<string, string>? Characteristics = null,
    string MarkingCode = "",
    int? LabelNo = null)
{
    /// <summary>Образец для дизайнера: с составом, плотностью и страной.</summary>
    public static readonly ProductLabelData Sample = new(
        Barcode: "2041234567899",
        VendorCode: "FT-001-BLK",
        NmId: 123456789,
        Title: "Футболка мужская хлопковая оверсайз",
        Brand: "MyBrand",
        Subject: "Футболки",
        Color: "чёрный",
        Size: "XL",
        Characteristics: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Состав"] = "хлопок 95%, эластан 5%",
            ["Страна производства"] = "Россия",
            ["Плотность"] = "180 г/м²",
        });

    /// <summary>Значение характеристики по имени (крайние пробелы имени отброшены); нет — "".</summary>
    public string Characteristic(string name) =>
        Characteristics is not null && Characteristics.TryGetValue(name.Trim(), out var v) ? v : "";
}
