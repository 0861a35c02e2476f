/*
 * Holds one editable line of a code order as an observable object for data binding: chosen GTIN,
 * product group, release method, producer INN and quantity. Changing the GTIN or the group
 * re-picks the release method, falling back to one that the current group allows.
 */
using System.Collections.Generic;
using System.Linq;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.Views;

/// <summary>Одна строка заказа кодов: ШК → товар, GTIN и способ выпуска.</summary>
public partial class OrderCodeLine : ObservableObject
{
    public string Caption { get; }
    public string Barcode { get; }
    public string Subject { get; }
    public IReadOnlyList<GtinInfo> Gtins { get; }

    public IReadOnlyList<CzProductGroup> Groups => CzProductGroup.All;
    /// <summary>
    /// Recomputed from Group on every read; Group raises a change notification for it so bound
    /// lists refresh.
    /// </summary>
    public IReadOnlyList<CzReleaseMethod> Methods => CzReleaseMethod.For(Group);
    public bool ShowProducerInn => Method.AskProducerInn;

    [ObservableProperty] private GtinInfo _gtin;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Methods))] private CzProductGroup _group;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowProducerInn))] private CzReleaseMethod _method;
    [ObservableProperty] private string _producerInn = "";
    [ObservableProperty] private int _quantity;

    public OrderCodeLine(string caption, string barcode, string subject, IReadOnlyList<GtinInfo> gtins,
        CzProductGroup group, int quantity)
    {
        Caption = caption;
        Barcode = barcode;
        Subject = subject;
        Gtins = gtins;
        _group = group;
        _quantity = quantity;
        // The GTIN with the lowest Kind becomes the default; with no GTINs it is null.
        _gtin = gtins.OrderBy(g => g.Kind).FirstOrDefault();
        // _group is assigned above first because Allowed reads Methods, which depends on Group;
        // with no GTIN the method is Production without that check.
        _method = _gtin == null ? CzReleaseMethod.Production : Allowed(CzReleaseMethod.DefaultFor(_gtin.Kind));
    }

    /// <summary>
    /// Falls back to the group's first method, so the group must offer at least one, or Methods[0]
    /// throws.
    /// </summary>
    private CzReleaseMethod Allowed(CzReleaseMethod m) => Methods.Contains(m) ? m : Methods[0];

    partial void OnGtinChanged(GtinInfo value)
    {
        // A cleared GTIN keeps the current method.
        if (value != null) Method = Allowed(CzReleaseMethod.DefaultFor(value.Kind));
    }

    partial void OnGroupChanged(CzProductGroup value)
    {
        if (!Methods.Contains(Method)) Method = Methods[0];   // у категории другой набор способов
    }
}
