/*
 * Holds the settings for one connection, with a check that its required fields are filled.
 */
namespace BoxFlow.Core.ChestnyZnak;


public class CzConnection
{
    public string CertThumbprint { get; set; } = "";
    public string OmsId { get; set; } = "";
    public string OmsConnection { get; set; } = "";
    public bool Sandbox { get; set; }
    public string Inn { get; set; } = "";
    public string WithdrawFiasId { get; set; } = "";

    /// <summary>
    /// Requires non-whitespace CertThumbprint, OmsId and OmsConnection; Inn, WithdrawFiasId and
    /// Sandbox don't affect it.
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(CertThumbprint) && !string.IsNullOrWhiteSpace(OmsId) && !string.IsNullOrWhiteSpace(OmsConnection);

}
