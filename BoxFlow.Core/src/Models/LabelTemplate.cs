using BoxFlow.Core.Labels;

namespace BoxFlow.Core.Models;

/// <summary>Шаблон этикетки.</summary>
public class LabelTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Размер наклейки в миллиметрах.</summary>
    public double WidthMm { get; set; }
    /// <summary>
    /// In millimetres, like WidthMm.
    /// </summary>
    public double HeightMm { get; set; }

    /// <summary>JSON элементов макета, см. <see cref="LabelLayout"/>.</summary>
    public string ElementsJson { get; set; } = "[]";

    /// <summary>Поворот при печати.</summary>
    public bool Rotate { get; set; }

    /// <summary>Шаблон по умолчанию.</summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Time of the last edit to the template.
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>Размер в виде «58×40 мм» — для списка выбора.</summary>
    public string SizeText => $"{WidthMm:0.#}×{HeightMm:0.#} мм";

    /// <summary>Шаблон содержит элементы маркировки.</summary>
    public bool HasMarking => LabelLayout.HasMarking(ElementsJson);
}
