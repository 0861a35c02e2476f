namespace BoxFlow.Core.Models;

/// <summary>Предмет карточки, по которому шаблон выбирается автоматически.</summary>
public class LabelTemplateSubject
{
    /// <summary>
    /// Template chosen when a card's subject equals Subject.
    /// </summary>
    public int TemplateId { get; set; }

    /// <summary>
    /// Card subject name.
    /// </summary>
    public string Subject { get; set; } = "";
}
