namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Этап отправки УПД через ЭДО Лайт.</summary>
public enum EdoSendStage
{
    Authenticating,
    Signing,
    Uploading,
}
