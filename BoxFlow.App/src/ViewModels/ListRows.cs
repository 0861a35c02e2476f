/*
 * Row and option objects for list views. AddressRow and UpdReceiverOption hold an observable
 * IsChecked and pass changes to a callback supplied by their owner. The UPD line and code records
 * derive their problem flags from their own fields.
 */
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.ViewModels;

public partial class AddressRow : ObservableObject
{
    private readonly Action<AddressRow> _checkedChanged;

    [ObservableProperty]
    private bool _isChecked;

    public AddressRow(AddressView address, bool isChecked, Action<AddressRow> checkedChanged)
    {
        Address = address;
        // Assigning the field instead of IsChecked skips the generated change hook, so the
        // callback does not fire during construction.
        _isChecked = isChecked;
        _checkedChanged = checkedChanged;
    }

    public AddressView Address { get; }
    public int Id => Address.Id;
    public string? Code => Address.Code;
    public string? Rack => Address.Rack;
    public int Items => Address.Items;

    partial void OnIsCheckedChanged(bool value)
    {
        // Runs on both checking and unchecking.
        _checkedChanged(this);
    }
}

public record UpdReceiver(string Name, string Id)
{
    public override string ToString()
    {
        return Name;
    }
}

public partial class UpdReceiverOption : ObservableObject
{
    private readonly Action<UpdReceiver> _select;

    [ObservableProperty]
    private bool _isChecked;

    public UpdReceiverOption(UpdReceiver receiver, bool isChecked, Action<UpdReceiver> select)
    {
        Receiver = receiver;
        _isChecked = isChecked;
        _select = select;
    }

    public UpdReceiver Receiver { get; }
    public string Name => Receiver.Name;

    partial void OnIsCheckedChanged(bool value)
    {
        // Unchecking is ignored, so only a newly checked option reports its receiver.
        if (value)
        {
            _select(Receiver);
        }
    }
}

public record UpdLineRow(int Number, string Name, decimal Quantity, int CodeCount, string Barcode, string Article, int Problems)
{
    /// <summary>
    /// Quantity is decimal, so 3 codes against a quantity of 2.5 count as a mismatch.
    /// </summary>
    public bool HasProblems => Problems > 0 || CodeCount != Quantity;

    /// <summary>
    /// A problem count takes precedence over the mismatch text.
    /// </summary>
    public string ProblemText => Problems > 0
        ? Problems.ToString()
        : CodeCount != Quantity
            ? "кол-во ≠ коды"
            : "";
}

public record UpdCodeRow(int Line, int Index, string Code, string Gtin, string CzStatus, string Problem)
{
    public bool HasProblem => Problem.Length > 0;
}
