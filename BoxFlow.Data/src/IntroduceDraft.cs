/*
 * Models data for introducing codes: a per-product draft whose codes and counts are fixed at
 * creation, while its classification fields can still be set later and problems pile up; a record
 * sums up a poll, and an exception reports label template errors.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

public class LabelTemplateException : Exception
{
    public LabelTemplateException(string message) : base(message) { }
}

public class IntroduceDraft
{
    public string Gtin { get; init; } = "";
    public string Caption { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Name { get; init; } = "";
    public string? TnVed { get; set; }
    public CzPermit? Permit { get; set; }
    public string ProductGroup { get; set; } = "";
    public string TnVedSource { get; set; } = "";
    public string PermitSource { get; set; } = "";
    /// <summary>
    /// Each entry pairs an Id with its code string.
    /// </summary>
    public List<(int Id, string Code)> Codes { get; init; } = new();
    public bool IsOwn { get; init; }
    public int NotApplied { get; init; }
    public int AlreadyIntroduced { get; init; }
    /// <summary>
    /// Getter-only, so callers add to this one list rather than replace it.
    /// </summary>
    public List<string> Problems { get; } = new();
}

/// <summary>
/// Failed holds the documents themselves, while the other two fields are only counts.
/// </summary>
public record IntroducePollResult(
    int Introduced,
    IReadOnlyList<MarkingDocument> Failed,
    int StillPending);
