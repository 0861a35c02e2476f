/*
 * Code-behind of a view that only loads its markup.
 */
namespace BoxFlow.App.Views;

public partial class NomenclatureView
{
    public NomenclatureView()
    {
        InitializeComponent();
    }
}
