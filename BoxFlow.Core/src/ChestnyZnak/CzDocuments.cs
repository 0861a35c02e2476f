/*
 * Declares the records exchanged through ICzDocuments and that interface itself; each interface
 * call takes a CzConnection and an optional cancellation token.
 */
namespace BoxFlow.Core.ChestnyZnak;

/// <summary>
/// The two flags are nullable bools, so null keeps an unknown value distinct from false.
/// </summary>
public record CzProductInfo(
    string Gtin,
    string Name,
    string? Inn,
    string? ProductGroup,
    string? TnVed10,
    IReadOnlyList<CzCertDoc> CertDocs,
    bool? GoodMarkFlag,
    bool? GoodTurnFlag);

public record CzCertDoc(
    string Type,
    string Number,
    DateTime? Date,
    DateTime? DateTo,
    bool Active);

/// <summary>Документ соответствия для ввода в оборот: CONFORMITY_CERTIFICATE или CONFORMITY_DECLARATION.</summary>
public record CzPermit(string Type, string Number, DateTime Date);

public record CzCisInfo(string Cis, string Status, string OwnerInn, string? ProductGroup = null);

public record CzDocumentInfo(string Status, IReadOnlyList<string> Errors);

public record CzMod(string? FiasId, string? Kpp, string? Address, IReadOnlyList<string> ProductGroups);

public interface ICzDocuments
{
    Task<IReadOnlyList<CzProductInfo>> GetProductInfoAsync(CzConnection c, IReadOnlyCollection<string> gtins, CancellationToken ct = default);

    Task<IReadOnlyList<CzCisInfo>> GetCisInfoAsync(CzConnection c, IReadOnlyCollection<string> cises, CancellationToken ct = default);

    /// <summary>
    /// The document body is passed as raw JSON bytes alongside the product group and document type.
    /// </summary>
    Task<string> CreateDocumentAsync(CzConnection c, string productGroup, string type, byte[] json, CancellationToken ct = default);

    Task<CzDocumentInfo> GetDocumentAsync(CzConnection c, string docId, CancellationToken ct = default);

    /// <summary>
    /// The default body returns an empty list without touching the connection, so implementers that
    /// don't override it report no mods.
    /// </summary>
    Task<IReadOnlyList<CzMod>> GetModsAsync(CzConnection c, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<CzMod>>(Array.Empty<CzMod>());

    /// <summary>
    /// The default body throws NotSupportedException, so callers must handle that unless the
    /// implementer overrides it.
    /// </summary>
    Task AddModAsync(CzConnection c, string fiasId, string? kpp, IReadOnlyCollection<string> productGroups, CancellationToken ct = default) => throw new NotSupportedException();
}
