using BoxFlow.Core.Models;

namespace BoxFlow.App.ViewModels;

/// <summary>Вид карточки скана: место (короб, адрес) или товар.</summary>
public enum ScanCardKind { Place, Item }

/// <summary>
/// Карточка страницы сканирования — одна на результат обработки штрихкода.
/// </summary>
public record ScanCard(
    ScanCardKind Kind,
    string Headline,
    string? Detail = null,
    string? Note = null,
    string? PhotoUrl = null,
    string? CounterValue = null,
    string? CounterLabel = null,
    string? Delta = null)
{
    /// <summary>
    /// A blank or whitespace-only URL counts as no photo.
    /// </summary>
    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoUrl);

    /// <summary>
    /// An empty string means there is no counter, but a value of "0" still shows.
    /// </summary>
    public bool HasCounter => !string.IsNullOrEmpty(CounterValue);

    public bool IsPlace => Kind == ScanCardKind.Place;
}
