using BoxFlow.Core.Models;

namespace BoxFlow.Data;

/// <summary>Итог опроса ЧЗ: сколько списано, какие документы упали, сколько ещё на проверке.</summary>
public record WithdrawPollResult(
    int Withdrawn,                              // списано
    IReadOnlyList<MarkingDocument> Failed,      // документы с ошибкой
    int StillPending);                          // ещё в обработке
