namespace BoxFlow.Core.Models;

/// <summary>Отметка сброса счётчика этикеток кабинета.</summary>
public class LabelCounterReset
{
    public int CabinetId { get; set; }

    /// <summary>
    /// Counter key; with CabinetId it identifies the counter that was reset.
    /// </summary>
    public string Key { get; set; } = "";
    public DateTime ResetAt { get; set; }
}
