/*
 * Lists three sources of sold codes; a default-initialized value reads as ExciseReport.
 */
namespace BoxFlow.Core.Models;

public enum SoldCodeSource
{
    ExciseReport,
    FbsApi,
    FbsExcel,
}
