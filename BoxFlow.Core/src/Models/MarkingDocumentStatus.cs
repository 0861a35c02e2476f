/*
 * Lists marking document states; a default-initialized value reads as Pending.
 */
namespace BoxFlow.Core.Models;

public enum MarkingDocumentStatus
{
    Pending,
    Done,
    Failed,
}
