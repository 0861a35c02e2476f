using System.Windows.Input;
using BoxFlow.App.ViewModels;

namespace BoxFlow.App.Views;

public partial class FbsView
{
    private FbsViewModel? _vm;

    public FbsView()
    {
        InitializeComponent();

        // The old VM is unsubscribed before switching, so it cannot keep calling this view and no
        // handler is added twice.
        DataContextChanged += (_, _) =>
        {
            if (_vm != null) _vm.FocusScanRequested -= FocusScan;
            _vm = DataContext as FbsViewModel;
            if (_vm != null) _vm.FocusScanRequested += FocusScan;
        };

        Loaded += (_, _) =>
        {
            // Если подписки ещё нет (например, после выгрузки) — подписываемся здесь
            if (_vm == null && DataContext is FbsViewModel vm)
            {
                _vm = vm;
                _vm.FocusScanRequested += FocusScan;
            }
            FocusScan();
        };

        // После клика фокус возвращается в поле скана — сканер срабатывает без выбора поля
        ScanFocus.ReturnAfterClicks(this, FocusScan);

        Unloaded += (_, _) =>
        {
            // Отписываемся, чтобы VM не держал выгруженную вкладку
            if (_vm != null) _vm.FocusScanRequested -= FocusScan;
            _vm = null;
        };
    }

    private void FocusScan()
    {
        // Не отбираем фокус, если пользователь печатает в чужом поле
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox tb
            && tb != ScanBox && tb.IsKeyboardFocusWithin) return;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            if (ScanBox.IsVisible) ScanBox.Focus();
        }));
    }

    private void OnScanKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is marked handled so it goes no further than the scan command.
        e.Handled = true;
        _vm?.ScanCommand.Execute(null);
    }
}
