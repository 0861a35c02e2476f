/*
 * Asks the user where and when an FBS supply is handed over and returns the answer as a
 * ShippingChoice. Ask shows the window modally, and the shipping points for a city come from the
 * loadPoints delegate the caller supplies. OK validates the fields, saves city, point id and type
 * to AppSettings, and only then sets the result.
 */
using System.Windows;
using System.Windows.Input;
using BoxFlow.App.Services;
using BoxFlow.Core.Wb;

namespace BoxFlow.App.Views;

/// <summary>
/// Передача поставки FBS в доставку: город, пункт отгрузки WB, тип и дата отгрузки, ЭТрН.
/// Город, пункт и тип запоминаются в настройках для следующей поставки.
/// </summary>
public partial class DeliverWindow
{
    /// <summary>
    /// Caller's delegate that turns a city name into its shipping points; the window only displays
    /// what it returns.
    /// </summary>
    private readonly Func<string, Task<List<WbShippingPoint>>> _loadPoints;
    private readonly long? _savedPointId;
    /// <summary>
    /// Set by OnOk just before the dialog closes with true, so Ask never returns a half-filled
    /// choice.
    /// </summary>
    private ShippingChoice? _result;

    private DeliverWindow(string caption, Func<string, Task<List<WbShippingPoint>>> loadPoints)
    {
        InitializeComponent();
        _loadPoints = loadPoints;

        var settings = AppSettings.Load();
        CaptionText.Text = caption;
        CityBox.Text = settings.FbsShippingCity ?? "";
        TypeBox.Text = settings.FbsShippingType ?? "";
        _savedPointId = settings.FbsShippingPointId;
        // The date starts at today. The waybill field always starts empty, because it is not kept
        // in settings.
        DateBox.SelectedDate = DateTime.Today;

        // The remembered city loads its points at once; without one the city field takes focus.
        Loaded += async (_, _) =>
        {
            if (CityBox.Text.Trim().Length > 0) await FindAsync();
            else CityBox.Focus();
        };
    }

    /// <summary>Выбранная отгрузка; null — отменили.</summary>
    public static ShippingChoice? Ask(string caption, Func<string, Task<List<WbShippingPoint>>> loadPoints)
    {
        var window = new DeliverWindow(caption, loadPoints) { Owner = Application.Current.MainWindow };
        return window.ShowDialog() == true ? window._result : null;
    }

    private async void OnFind(object sender, RoutedEventArgs e) => await FindAsync();

    private async void OnCityKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the city field searches instead of pressing the default button.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await FindAsync();
    }

    private async Task FindAsync()
    {
        var city = CityBox.Text.Trim();
        if (city.Length == 0)
        {
            ShowError("Укажите город.");
            return;
        }

        HideError();
        // The button is disabled while loading so a second click can't start a parallel request.
        // The finally block re-enables it whatever the outcome.
        FindButton.IsEnabled = false;
        try
        {
            var points = await _loadPoints(city);
            PointsList.ItemsSource = points;
            // The remembered point is chosen again when the city still offers it.
            PointsList.SelectedItem = points.FirstOrDefault(p => p.Id == _savedPointId);
            if (points.Count == 0) ShowError($"В городе «{city}» WB не нашёл пунктов отгрузки.");
        }
        catch (Exception ex) when (ex is WbApiException or HttpRequestException)
        {
            ShowError("Пункты отгрузки не загрузились: " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            ShowError("WB долго не отвечает. Попробуйте ещё раз.");
        }
        finally
        {
            FindButton.IsEnabled = true;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var type = TypeBox.Text.Trim();
        var waybill = WaybillBox.Text.Trim();
        if (PointsList.SelectedItem is not WbShippingPoint point)
        {
            ShowError("Выберите пункт отгрузки.");
            return;
        }
        // Checks run in order: the point first, then type, date and waybill. The first failure is
        // shown and nothing is saved.
        if (type.Length == 0 || DateBox.SelectedDate is not { } date || waybill.Length == 0)
        {
            ShowError("Заполните тип и дату отгрузки и UUID накладной.");
            return;
        }

        // Settings are loaded afresh and only the three shipping fields are changed before saving.
        var settings = AppSettings.Load();
        settings.FbsShippingCity = CityBox.Text.Trim();
        settings.FbsShippingPointId = point.Id;
        settings.FbsShippingType = type;
        settings.Save();

        // The chosen date loses its time part, and the waybill UUID is passed as typed, only
        // trimmed.
        _result = new ShippingChoice(point.Id, type, DateOnly.FromDateTime(date), waybill);
        DialogResult = true;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
