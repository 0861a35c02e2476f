namespace BoxFlow.App.Views;

/// <summary>
/// Действия раздела FBS в шапке страницы: обновление из WB, склад, принтер стикеров.
/// </summary>
public partial class FbsHeaderActions
{
    public FbsHeaderActions()
    {
        InitializeComponent();
    }
}
