using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BoxFlow.App.Services;
using BoxFlow.Core.Labels;

namespace BoxFlow.App.Labels;

public static class LabelPrinter
{
    /// <summary>Плотность картинок тестовой печати (точек на дюйм).</summary>
    private const double TestImageDpi = 192;

    /// <summary>Печатает готовые PNG-картинки этикеток 58×40 мм.</summary>
    public static bool PrintImages(IReadOnlyList<byte[]> pngs, AppSettings settings,
        string jobName, bool askPrinter = false)
        => PrintHorizontal(pngs.Select(png => (FrameworkElement)new Image
        {
            Source = LoadPng(png),
            Width = BoxLabelView.Mm(58),
            Height = BoxLabelView.Mm(40),
            Stretch = Stretch.Fill,
        }).ToList(), settings, jobName, askPrinter);

    /// <summary>Печатает элементы 58×40 мм; поворот обратный настройке этикеток коробов.</summary>
    public static bool PrintHorizontal(IReadOnlyList<FrameworkElement> labels,
        AppSettings settings, string jobName, bool askPrinter = false)
        => PrintSized(_ => labels, 58, 40,
            rotate: !settings.LabelRotate, settings, jobName, askPrinter);

    /// <summary>
    /// Печать страниц заданного размера: выбор принтера, билет с размером бумаги, а если
    /// драйвер билет не принимает — печать через GDI. <paramref name="build"/> получает
    /// плотность растра: из драйвера принтера или 192 точки/дюйм для тестовой папки.
    /// </summary>
    public static bool PrintSized(Func<double, IReadOnlyList<FrameworkElement>> build,
        double widthMm, double heightMm, bool rotate, AppSettings settings, string jobName,
        bool askPrinter = false)
    {
        // When rotated, the page swaps width and height, so for example 40×58 mm becomes a 58×40
        // page. The element itself is turned by LayoutTransform further down.
        var pageWidth = BoxLabelView.Mm(rotate ? heightMm : widthMm);
        var pageHeight = BoxLabelView.Mm(rotate ? widthMm : heightMm);

        // Если переменная задана, страницы сохраняются картинками в эту папку вместо печати.
        var testFolder = Environment.GetEnvironmentVariable("BOXFLOW_PRINT_DIR");

        PrintDialog? dialog = null;
        string? rawQueue = null;
        var dpi = TestImageDpi;
        if (string.IsNullOrEmpty(testFolder))
        {
            dialog = CreateDialog(settings);
            // The size is applied before the check below, so a printer that is already remembered
            // also gets a page matching the label.
            ApplyPageSize(dialog, pageWidth, pageHeight);

            // Принтер уже выбран — показывать окно каждый раз значит мешать оператору. Окно
            // открывается, когда принтер явно просят («Изменить») или его ещё нет…
            var queue = dialog.PrintQueue;
            // The dialog is shown only when asked for, when no printer is remembered yet, or when
            // the remembered queue is no longer the one found.
            if (askPrinter || settings.LabelPrinter == null || queue?.FullName != settings.LabelPrinter)
            {
                try
                {
                    if (dialog.ShowDialog() != true) return false;
                }
                catch (Exception ex) when (IsTicketError(ex))
                {
                    // Драйвер не принял билет — принтер выбирается отдельно, печать пойдёт через GDI.
                    rawQueue = GdiPrinting.ChoosePrinter(dialog.PrintQueue?.FullName ?? settings.LabelPrinter);
                    if (rawQueue == null) return false;
                }

                // A printer picked through the GDI fallback is remembered as well, so the same
                // choice is used next time.
                settings.LabelPrinter = rawQueue ?? dialog.PrintQueue.FullName;
                settings.Save();
                // Picking a different printer replaces the ticket, so the page size has to be
                // applied again for the new queue.
                if (rawQueue == null) ApplyPageSize(dialog, pageWidth, pageHeight);
            }

            // …а если драйвер в принципе не принимает билет — печать через GDI.
            if (rawQueue == null && dialog.PrintQueue is { } preselected &&
                DriverRejectsTickets(preselected, dialog.PrintTicket))
            {
                rawQueue = preselected.FullName;
            }

            // Плотность растра — из драйвера принтера.
            dpi = rawQueue == null ? PrinterDpi(dialog) : GdiPrinting.Dpi(rawQueue);
        }

        var elements = build(dpi);
        var pages = new List<FixedPage>();
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);

        for (var index = 0; index < elements.Count; index++)
        {
            var element = elements[index];
            // LayoutTransform, unlike RenderTransform, takes part in layout, so the rotated
            // element fits the swapped page.
            if (rotate) element.LayoutTransform = new RotateTransform(90);

            // Каждая этикетка — отдельная страница размером с этикетку.
            var page = new FixedPage
            {
                Width = pageWidth,
                Height = pageHeight,
                Background = Brushes.White,
            };
            page.Children.Add(element);
            // The page has to be measured and arranged by hand because it is never shown in a
            // window. Without this it would render empty.
            page.Measure(new Size(pageWidth, pageHeight));
            page.Arrange(new Rect(0, 0, pageWidth, pageHeight));

            if (dialog == null) SavePageImage(page, testFolder!, $"{jobName}-{index + 1}");
            else
            {
                // Pages are kept for GDI either way, so the fallback after a failed PrintDocument
                // below can reuse them.
                pages.Add(page);
                if (rawQueue == null)
                {
                    var content = new PageContent();
                    content.Child = page;
                    document.Pages.Add(content);
                }
            }
        }
        if (dialog == null) return true;

        if (rawQueue != null)
        {
            GdiPrinting.Print(rawQueue, pages, pageWidth, pageHeight, dpi, jobName);
            return true;
        }
        try
        {
            dialog.PrintDocument(document.DocumentPaginator, jobName);
        }
        catch (Exception ex) when (IsTicketError(ex))
        {
            var raw = dialog.PrintQueue?.FullName ?? settings.LabelPrinter;
            if (raw == null) throw;
            GdiPrinting.Print(raw, pages, pageWidth, pageHeight, dpi, jobName);
        }
        return true;
    }

    /// <summary>Только выбор принтера — для кнопки «Изменить» в окне. Печати нет.</summary>
    public static string? ChoosePrinter(AppSettings settings)
    {
        var dialog = CreateDialog(settings);
        string? raw;
        try
        {
            raw = dialog.ShowDialog() == true ? dialog.PrintQueue.FullName : null;
        }
        catch (Exception ex) when (IsTicketError(ex))
        {
            raw = GdiPrinting.ChoosePrinter(dialog.PrintQueue?.FullName ?? settings.LabelPrinter);
        }
        if (raw == null) return null;
        settings.LabelPrinter = raw;
        settings.Save();
        return raw;
    }

    /// <summary>
    /// Плотность печати из билета принтера; если её нет или она вне 100–1200 точек/дюйм — 203.
    /// </summary>
    private static double PrinterDpi(PrintDialog dialog)
    {
        try
        {
            var resolution = dialog.PrintTicket.PageResolution;
            // Only 100 to 1200 dpi is trusted. Anything else, or a missing value, is treated as
            // 203.
            if (resolution?.X is { } x && x is >= 100 and <= 1200) return x;
        }
        catch (PrintSystemException) { }
        return 203;
    }

    /// <summary>Тестовая печать: страница сохраняется PNG-картинкой в папку.</summary>
    private static void SavePageImage(FixedPage page, string dir, string name)
    {
        page.UpdateLayout();
        // This is the scale from WPF units (1/96 inch) to pixels. At 192 dpi it is 2, so a 58 mm
        // page about 219 units wide becomes 439 pixels.
        var scale = TestImageDpi / 96.0;
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(page.Width * scale),
            (int)Math.Ceiling(page.Height * scale), TestImageDpi, TestImageDpi, PixelFormats.Pbgra32);
        bitmap.Render(page);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The job name becomes part of the file name, so characters Windows does not allow are
        // replaced with "_".
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        Directory.CreateDirectory(dir);
        // The timestamp suffix keeps repeated runs of the same job from overwriting earlier
        // images.
        using var stream = File.Create(Path.Combine(dir, $"{name}-{DateTime.Now:HHmmssfff}.png"));
        encoder.Save(stream);
    }

    /// <summary>Загружает PNG в замороженное изображение.</summary>
    public static BitmapImage LoadPng(byte[] png)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit. That is why the stream can be disposed
        // when the method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing the image makes it usable from other threads and removes the cost of change
        // tracking.
        image.Freeze();
        return image;
    }

    /// <summary>Диалог печати с запомненным принтером.</summary>
    private static PrintDialog CreateDialog(AppSettings settings)
    {
        var dialog = new PrintDialog { UserPageRangeEnabled = false };
        var saved = settings.LabelPrinter;
        if (saved != null)
        {
            try
            {
                using var server = new LocalPrintServer();
                // Matching is by full name. If the queue is not found, the dialog keeps its
                // default printer, so the check in PrintSized opens the dialog.
                var queue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                    .FirstOrDefault(q => q.FullName == saved);
                if (queue != null) dialog.PrintQueue = queue;
            }
            catch (PrintSystemException) { }
        }
        return dialog;
    }

    private static void ApplyPageSize(PrintDialog dialog, double width, double height)
    {
        // Драйвер может не принять размер — тогда остаётся прежний билет.
        var original = dialog.PrintTicket;
        var requested = new PrintTicket
        {
            PageMediaSize = new PageMediaSize(width, height),
            PageOrientation = PageOrientation.Portrait,
        };
        try
        {
            // Without a queue the requested ticket is used as it is. Otherwise the driver may
            // adjust it while merging.
            dialog.PrintTicket = dialog.PrintQueue?.MergeAndValidatePrintTicket(original, requested)
                                        .ValidatedPrintTicket ?? requested;
        }
        catch (Exception ex) when (IsTicketError(ex))
        {
            dialog.PrintTicket = original;
        }
    }

    /// <summary>Печать этикеток коробов; false — если печать отменили.</summary>
    public static bool Print(IReadOnlyList<BoxLabel> labels, AppSettings settings, string jobName)
    {
        var elements = labels.Select(l => BoxLabelView.Create(l)).ToList();
        // The box label is 40 wide and 58 high. The printer is always asked for here, so the
        // dialog opens on every print.
        return PrintSized(_ => elements, BoxLabelView.WidthMm, BoxLabelView.HeightMm,
            settings.LabelRotate, settings, jobName, askPrinter: true);
    }

    /// <summary>Ошибка именно билета драйвера — её переживаем переходом на GDI.</summary>
    private static bool IsTicketError(Exception ex) =>
        ex is PrintSystemException or COMException or ArgumentException;

    /// <summary>
    /// Проба конвертации билета в DEVMODE драйвера очереди: если драйвер её не принимает,
    /// печать идёт через GDI.
    /// </summary>
    private static bool DriverRejectsTickets(PrintQueue queue, PrintTicket ticket)
    {
        try
        {
            using var converter = new System.Printing.Interop.PrintTicketConverter(queue.FullName,
                System.Printing.Interop.PrintTicketConverter.MaxPrintSchemaVersion);
            // This conversion is only a probe and its result is discarded. An exception from it is
            // the signal that GDI should be used.
            converter.ConvertPrintTicketToDevMode(ticket,
                System.Printing.Interop.BaseDevModeType.UserDefault);
            return false;
        }
        catch (Exception ex) when (IsTicketError(ex))
        {
            return true;
        }
    }

    /// <summary>Заменяет нулевые символы пробелами.</summary>
    public static string Clean(string text) => text.Replace('\0', ' ');
}
