/*
 * Prints label pages straight to a printer's GDI device context, for drivers that reject WPF print
 * tickets. ChoosePrinter lets the user pick a queue by name, Dpi asks that queue's driver for its
 * resolution, and Print renders every FixedPage to a 32-bit bitmap at the given density and
 * stretches it onto the sheet within one print job. The same queue name is passed to Dpi and
 * Print. Each method opens and deletes its own device context, so no state is shared between
 * calls.
 */
using System.ComponentModel;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BoxFlow.App.Labels;

/// <summary>
/// Печать мимо билетов WPF — для драйверов, которые их не принимают: страницы рисуются
/// картинками с плотностью принтера и уходят на контекст устройства GDI (winspool).
/// </summary>
public static class GdiPrinting
{
    /// <summary>
    /// Выбор принтера без диалога печати WPF (он сам строит билет): список очередей этого
    /// компьютера. null — выбор отменили.
    /// </summary>
    public static string? ChoosePrinter(string? current)
    {
        // Both local queues and queues connected from other servers are listed by full name, and
        // that full name is the string the dialog returns.
        List<string> names;
        using (var server = new LocalPrintServer())
            names = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName).ToList();

        // Setting SelectedItem to current preselects it only if it is one of the listed names.
        // Otherwise nothing is selected and the dialog can't be confirmed until the user picks a
        // queue.
        var list = new ListBox { ItemsSource = names, Height = 220, SelectedItem = current };
        var ok = new Button { Content = "Выбрать", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var window = new Window
        {
            Title = "Принтер этикеток",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive),
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Драйвер принтера не принял настройки печати — этикетки пойдут на принтер напрямую. Выберите принтер:",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 8),
                    },
                    list,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 12, 0, 0),
                        Children = { ok, new Button { Content = "Отмена", IsCancel = true, MinWidth = 90 } },
                    },
                },
            },
        };
        // A confirmation with no selection is ignored, so a true dialog result always comes with a
        // selected name. The Cancel button is IsCancel, so it closes with a false result and the
        // method returns null.
        void Choose() { if (list.SelectedItem != null) window.DialogResult = true; }
        ok.Click += (_, _) => Choose();
        list.MouseDoubleClick += (_, _) => Choose();
        return window.ShowDialog() == true ? list.SelectedItem as string : null;
    }

    /// <summary>Плотность печати принтера, точек на дюйм; если её не узнать или она вне 100–1200 — 203.</summary>
    public static double Dpi(string queue)
    {
        // The WINSPOOL driver name together with the queue name opens a context for that printer,
        // and passing no device mode leaves the driver's current defaults in force.
        var dc = CreateDC("WINSPOOL", queue, null, IntPtr.Zero);
        if (dc == IntPtr.Zero) return 203;
        try
        {
            var dpi = GetDeviceCaps(dc, LogPixelsX);
            // Only the horizontal density is read. A driver reporting 300 gives 300, while one
            // reporting 72 or 2400 gives 203, as does a context that can't be opened.
            return dpi is >= 100 and <= 1200 ? dpi : 203;
        }
        finally { DeleteDC(dc); }
    }

    /// <summary>
    /// Печатает страницы одним заданием: каждая рисуется картинкой <paramref name="dpi"/> точек на
    /// дюйм и выводится в левый верхний угол листа в натуральную величину.
    /// </summary>
    public static void Print(string queue, List<FixedPage> pages, double wDip, double hDip, double dpi, string job)
    {
        var dc = CreateDC("WINSPOOL", queue, null, IntPtr.Zero);
        // CreateDC and StartDoc are imported with SetLastError, so GetLastWin32Error here reports
        // why that very call failed.
        if (dc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Принтер «{queue}» недоступен.");
        try
        {
            var doc = new DocInfo { Size = Marshal.SizeOf<DocInfo>(), DocName = job };
            // StartDoc returns a positive job id on success. Zero or less aborts before any page
            // is drawn, and the finally block still deletes the context.
            if (StartDoc(dc, ref doc) <= 0) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Принтер «{queue}» не начал печать.");

            // DIPs are 1/96 inch, so a 384 × 576 DIP page (4 × 6 inches) at 203 dpi becomes 812 ×
            // 1218 pixels. Rounding up keeps a partial edge pixel rather than cutting it off.
            var width = (int)Math.Ceiling(wDip * dpi / 96);
            var height = (int)Math.Ceiling(hDip * dpi / 96);
            // The driver's own resolution sizes the output, so the label keeps its millimetres even
            // if it differs from the raster's.
            var destWidth = (int)Math.Round(wDip * GetDeviceCaps(dc, LogPixelsX) / 96);
            // With the example page and a driver at 300 dpi, the target is 1200 × 1800 device
            // pixels, and StretchDIBits scales the 812 × 1218 raster up to that size.
            var destHeight = (int)Math.Round(hDip * GetDeviceCaps(dc, LogPixelsY) / 96);
            // The header must state the same width and height as the pixel buffer, because
            // StretchDIBits walks the rows by these numbers. With 32 bits per pixel no colour
            // table is needed after it.
            var header = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height,   // сверху вниз, как строки RenderTargetBitmap
                Planes = 1,
                BitCount = 32,
            };
            // One buffer serves all pages, since every page is rendered to the same width and
            // height.
            var pixels = new byte[width * height * 4];
            foreach (var page in pages)
            {
                // Layout is brought up to date first, so the render sees measured and arranged
                // content even for a page that was never shown on screen.
                page.UpdateLayout();
                // Rendering at dpi rather than 96 makes the page's DIP size fill exactly width ×
                // height pixels.
                var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
                bitmap.Render(page);
                // The page has a white background, so the premultiplied pixels are plain BGR.
                bitmap.CopyPixels(pixels, width * 4, 0);

                // Each page is framed by StartPage and EndPage, and the bitmap lands at the
                // sheet's top-left corner at device size destWidth × destHeight.
                StartPage(dc);
                StretchDIBits(dc, 0, 0, destWidth, destHeight, 0, 0, width, height, pixels, ref header, DibRgbColors, SrcCopy);
                EndPage(dc);
            }
            // EndDoc runs only after every page has been sent. The context is deleted in finally
            // either way.
            EndDoc(dc);
        }
        finally { DeleteDC(dc); }
    }

    /// <summary>
    /// GetDeviceCaps indexes for pixels per logical inch along the width and along the height.
    /// </summary>
    private const int LogPixelsX = 88;
    private const int LogPixelsY = 90;
    private const uint DibRgbColors = 0;
    /// <summary>
    /// Raster operation that copies source pixels to the destination unchanged.
    /// </summary>
    private const uint SrcCopy = 0x00CC0020;

    /// <summary>
    /// Sequential Unicode layout mirrors the GDI document info structure. The leading Size field
    /// must hold the marshalled size of the structure, which Print sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int Size;
        public string DocName;
        public string? Output;
        public string? DataType;
        public int Type;
    }

    /// <summary>
    /// Mirrors the GDI bitmap info header field by field. A negative Height marks rows stored top
    /// to bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string driver, string device, string? output, IntPtr devMode);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr dc, int index);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(IntPtr dc, ref DocInfo info);

    [DllImport("gdi32.dll")]
    private static extern int StartPage(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int EndPage(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int EndDoc(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(IntPtr dc, int xDest, int yDest, int wDest, int hDest,
        int xSrc, int ySrc, int wSrc, int hSrc, byte[] bits, ref BitmapInfoHeader info, uint usage, uint rop);
}
