namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Заказы кодов маркировки в СУЗ.</summary>
public interface ICzOrders
{
    /// <summary>Заказ кодов на GTIN; возвращает номер заказа в СУЗ.</summary>
    Task<string> CreateOrderAsync(CzConnection c, CzProductGroup group, CzReleaseMethod method, string gtin,
        int quantity, string? producerInn, CancellationToken ct = default);

    Task<CzBuffer> GetBufferAsync(CzConnection c, string orderId, string gtin, CancellationToken ct = default);

    /// <summary>Забрать из буфера до quantity кодов (не больше 1000 за раз), с разделителями GS.</summary>
    Task<IReadOnlyList<string>> GetCodesAsync(CzConnection c, string orderId, string gtin, int quantity, CancellationToken ct = default);
}
