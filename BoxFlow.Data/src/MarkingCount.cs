/*
 * Holds two integer counts, Free and Total, as an immutable record.
 */
namespace BoxFlow.Data;

public record MarkingCount(int Free, int Total);
