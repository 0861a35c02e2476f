/*
 * Immutable record of four integer counters plus two read-only string lists.
 */
namespace BoxFlow.Data;

public record MarkingImportResult(
    int Added, int AlreadyLoaded, int Invalid, int DuplicatesInFile,
    IReadOnlyList<string> Gtins, IReadOnlyList<string> OtherBarcodes);
