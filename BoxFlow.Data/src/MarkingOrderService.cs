/*
 * Orders marking codes through ICzOrders and records each order as a Pending MarkingOrder row.
 * Polling later pulls the codes from the remote buffer into MarkingCodes until the order is Done,
 * Rejected or Closed. PlaceAsync must create an order before PollAsync has anything to fetch for
 * it. Every database step opens its own short-lived context from the factory. Order entities are
 * then re-attached, and only the changed columns are marked modified. Calls to PollAsync are
 * serialized by one semaphore per service instance.
 */
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>Заказ кодов маркировки в Честном знаке; полученные коды попадают в пул кодов кабинета.</summary>
public class MarkingOrderService
{
    /// <summary>Больше 10000 кодов за один заказ ЧЗ не даёт.</summary>
    public const int MaxPerOrder = 10000;
    /// <summary>
    /// Caps each GetCodesAsync batch. For example, with 2500 wanted and 2500 available, the poll
    /// loop requests 1000, then 1000, then 500.
    /// </summary>
    private const int CodesPerRequest = 1000;

    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly ICzOrders _cz;
    /// <summary>
    /// Holds one permit, so a second PollAsync waits until the running poll releases it.
    /// </summary>
    private readonly SemaphoreSlim _pollLock = new(1, 1);

    public MarkingOrderService(IDbContextFactory<BoxFlowDbContext> dbFactory, ICzOrders cz)
    {
        _dbFactory = dbFactory;
        _cz = cz;
    }

    /// <summary>Заказывает коды в Честном знаке и запоминает заказ в базе.</summary>
    public async Task<MarkingOrder> PlaceAsync(int cabinetId, CzConnection connection, string barcode,
        string gtin, CzProductGroup group, CzReleaseMethod method, int quantity,
        string? producerInn = null, CancellationToken ct = default)
    {
        // This is checked before any remote call, so a rejected combination never creates an
        // order.
        if (!method.Groups.Contains(group.Code))
            throw new MarkingException($"Способ «{method.Name}» для группы «{group.Name}» Честный знак не принимает.");
        var inn = !string.IsNullOrWhiteSpace(producerInn) ? producerInn.Trim() : null;
        // The && binds tighter than ||. A null INN passes, because inn?.All yields null, not
        // false. "12345" fails on length, and "123456789A" fails on digits.
        if (inn is not null && inn.Length is not (10 or 12) || inn?.All(char.IsAsciiDigit) == false)
            throw new MarkingException("ИНН владельца карточки — 10 или 12 цифр.");
        if (quantity < 1)
            throw new MarkingException("Укажите, сколько кодов заказать.");
        if (quantity > MaxPerOrder)
            throw new MarkingException($"За один заказ — не больше {MaxPerOrder} кодов.");

        // The normalized GTIN is used both for the remote order and for the stored row.
        var normalized = Gtin.Normalize(gtin)
            ?? throw new MarkingException("У размера нет правильного GTIN — укажите его кнопкой «GTIN…».");

        // Заказ в ЧЗ — не наша транзакция: id сохраняется сразу, чтобы ни один код из буфера не потерялся.
        var orderId = await _cz.CreateOrderAsync(connection, group, method, normalized,
            quantity, method.AskProducerInn ? inn : null, ct);

        // The context is opened only after the remote order is created, so a validation or remote
        // failure writes nothing locally.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var order = new MarkingOrder
        {
            CabinetId = cabinetId,
            SuzOrderId = orderId,
            Barcode = barcode,
            Gtin = normalized,
            ProductGroup = group.Code,
            ReleaseMethod = method.Code,
            ProducerInn = method.AskProducerInn ? producerInn?.Trim() ?? "" : "",
            Quantity = quantity,
            Status = MarkingOrderStatus.Pending,
            Sandbox = connection.Sandbox,
            CreatedAt = DateTime.Now
        };
        db.MarkingOrders.Add(order);
        // Saving gives the order the Id that SaveCodesAsync later writes into each code's
        // MarkingOrderId.
        await db.SaveChangesAsync();
        return order;
    }

    /// <summary>Заказы, по которым коды ещё не все получены.</summary>
    public async Task<List<MarkingOrder>> ListPendingAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.MarkingOrders
            .Where(o => o.CabinetId == cabinetId && o.Status == MarkingOrderStatus.Pending)
            .OrderBy(o => o.Id)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Проверяет ожидающие заказы и подтягивает из буфера ЧЗ их коды. Опрос можно запускать часто:
    /// одновременно идёт только один.
    /// </summary>
    public async Task<MarkingPollResult> PollAsync(int cabinetId, CzConnection connection, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancellation before the permit is acquired does not
        // release a permit it never took.
        await _pollLock.WaitAsync(ct);
        try
        {
            var received = 0;
            var finished = new List<MarkingOrder>();
            var pending = await ListPendingAsync(cabinetId, ct);
            // Orders from the other environment are skipped here but still count toward
            // StillPending.
            foreach (var order in pending.Where(o => o.Sandbox == connection.Sandbox))
            {
                var buffer = await _cz.GetBufferAsync(connection, order.SuzOrderId, order.Gtin, ct);
                switch (buffer.Status)
                {
                    // No codes are ready yet, so the order stays Pending for the next poll.
                    case "PENDING":
                        break;

                    case "REJECTED":
                        await FinishAsync(order, MarkingOrderStatus.Rejected,
                            buffer.RejectionReason ?? "ЧЗ отклонил заказ.");
                        finished.Add(order);
                        break;

                    // Any status other than PENDING and REJECTED lands here, including EXHAUSTED
                    // and CLOSED.
                    default: // AVAILABLE — коды готовы; если они ушли между проверкой статуса и запросом — следующий опрос
                        var available = buffer.AvailableCodes;
                        // With Quantity 1500 and 1200 available, the loop takes 1000 and then 200.
                        // It stops with Received at 1200, so the order stays Pending.
                        while (order.Received < order.Quantity && available > 0)
                        {
                            var take = Math.Min(Math.Min(order.Quantity - order.Received, available), CodesPerRequest);
                            var codes = await _cz.GetCodesAsync(connection, order.SuzOrderId, order.Gtin, take, ct);
                            // An empty batch ends the loop, so the order is not retried endlessly
                            // within one poll.
                            if (codes.Count == 0) break;
                            // The poll total counts only newly stored codes, while order.Received
                            // counts every code returned.
                            received += await SaveCodesAsync(order, codes);
                            available -= codes.Count;
                        }
                        if (order.Received >= order.Quantity)
                        {
                            await FinishAsync(order, MarkingOrderStatus.Done, "");
                            finished.Add(order);
                        }
                        else if (buffer.Status is "EXHAUSTED" or "CLOSED" && available <= 0)
                        {
                            await FinishAsync(order, MarkingOrderStatus.Closed,
                                $"ЧЗ закрыл заказ: получено {order.Received} из {order.Quantity}.");
                            finished.Add(order);
                        }
                        break;
                }
            }
            // FinishAsync changed Status on these same entities, so this count excludes orders
            // finished in this poll.
            return new MarkingPollResult(received, finished, pending.Count(o => o.Status == MarkingOrderStatus.Pending));
        }
        finally
        {
            _pollLock.Release();
        }
    }

    private async Task<int> SaveCodesAsync(MarkingOrder order, IReadOnlyList<string> codes)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Codes that ParseCode cannot parse are dropped here by the ParsedMarkingCode type filter.
        var parsed = codes.Select(MarkingFile.ParseCode).OfType<ParsedMarkingCode>().ToList();
        var texts = parsed.Select(p => p.Code).ToList();
        // Only this batch's codes are looked up, and they are compared by exact ordinal text.
        var existing = (await db.MarkingCodes.Where(c => texts.Contains(c.Code)).Select(c => c.Code).ToListAsync()).ToHashSet(StringComparer.Ordinal);
        var importedAt = DateTime.Now;
        var source = $"Заказ ЧЗ {order.CreatedAt:dd.MM.yyyy HH:mm}";
        var added = 0;
        // existing.Add is false for codes already stored or already seen earlier in this batch, so
        // each code text is inserted at most once.
        foreach (var p in parsed.Where(p => existing.Add(p.Code)))
        {
            db.MarkingCodes.Add(new MarkingCode
            {
                CabinetId = order.CabinetId, Barcode = order.Barcode, Code = p.Code, Gtin = p.Gtin,
                Serial = p.Serial, SourceFile = source, ImportedAt = importedAt, MarkingOrderId = order.Id
            });
            added++;
        }
        // Received grows by everything returned. With 1000 returned, 3 unparsed and 10 already
        // stored, Received rises by 1000 and 987 codes are added.
        order.Received += codes.Count;
        // Without unparsed codes, the previous message is kept.
        if (parsed.Count < codes.Count)
            order.Message = $"Не разобрано кодов из ЧЗ: {codes.Count - parsed.Count}.";
        // The order came from another context, so only Received and Message are written back.
        db.MarkingOrders.Attach(order);
        db.Entry(order).Property(o => o.Received).IsModified = true;
        db.Entry(order).Property(o => o.Message).IsModified = true;
        await db.SaveChangesAsync();
        return added;
    }

    private async Task FinishAsync(MarkingOrder order, MarkingOrderStatus status, string message)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        order.Status = status;
        // An empty message keeps the earlier one, so a Done order retains any note about unparsed
        // codes.
        order.Message = message.Length > 0 ? message : order.Message;
        order.CompletedAt = DateTime.Now;
        db.MarkingOrders.Attach(order);
        db.Entry(order).Property(o => o.Status).IsModified = true;
        db.Entry(order).Property(o => o.Message).IsModified = true;
        db.Entry(order).Property(o => o.CompletedAt).IsModified = true;
        await db.SaveChangesAsync();
    }
}

/// <summary>
/// Carries text that is shown to the user for validation and order failures.
/// </summary>
public class MarkingException : Exception
{
    public MarkingException(string message) : base(message) { }
}

/// <summary>
/// Reports the newly stored codes, the orders finished by this poll, and the orders still pending.
/// </summary>
public record MarkingPollResult(int CodesReceived, IReadOnlyList<MarkingOrder> Finished, int StillPending);
