/*
 * Turns a list of label data into a fixed document with one page per label and sends it to the
 * label printer named in settings, or to the print dialog's default queue when no name is set.
 * PrintAsync reads settings, resolves the queue, sizes every page from the millimetre settings and
 * calls Build for each label. Build lays out the text in a dock panel and leaves the barcode to
 * Bars, which draws the Code128 module widths as vector rectangles. A missing printer or a failed
 * print is reported as an error toast and a false result rather than an exception.
 */
using System.ComponentModel;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Extensions.Logging;
using ElreRia.Application;
using ElreRia.Domain;
using Size = System.Windows.Size;

namespace ElreRia.Desktop.Services;

/// <summary>
/// Prints etiquette sheets on a label printer. Each label = a vector page at the configured
/// size: brand/article, variant, price on top; a Code128 barcode (real bars, crisp at any
/// resolution) with its number beneath.
/// </summary>
public sealed class LabelPrinter
{
    private readonly SettingsService _settings;
    private readonly Toasts _toasts;
    private readonly ILogger<LabelPrinter> _logger;

    /// <summary>
    /// Device-independent pixels per millimetre (96 per inch over 25.4 mm per inch), about 3.78, so
    /// a 50 mm label is about 189 DIP wide.
    /// </summary>
    private const double MmToDip = 96.0 / 25.4;

    public LabelPrinter(SettingsService settings, Toasts toasts, ILogger<LabelPrinter> log)
    {
        _settings = settings;
        _toasts = toasts;
        _logger = log;
    }

    public async Task<bool> PrintAsync(IReadOnlyList<LabelData> labels)
    {
        // Settings are read before the try block, so a failure here reaches the caller instead of
        // becoming a toast.
        var settings = await _settings.GetAsync();
        try
        {
            var dialog = new PrintDialog();
            // With a blank printer name the dialog keeps its own default queue; a named printer
            // must match the full name of a local or connected queue exactly.
            if (!string.IsNullOrWhiteSpace(settings.LabelPrinterName))
            {
                using var server = new LocalPrintServer();
                var queue = server.GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections,
                }).FirstOrDefault(q => q.FullName == settings.LabelPrinterName);
                if (queue is null)
                {
                    _toasts.Error($"Imprimante d'étiquettes « {settings.LabelPrinterName} » introuvable. Vérifiez les paramètres.");
                    return false;
                }
                dialog.PrintQueue = queue;
            }

            var pageSize = new Size(settings.LabelWidthMm * MmToDip, settings.LabelHeightMm * MmToDip);
            var document = new FixedDocument();
            // Every page uses this one size, and the paginator is given it too so it reports the
            // label dimensions.
            document.DocumentPaginator.PageSize = pageSize;
            // An empty list still reaches PrintDocument, as a document with no pages.
            foreach (var label in labels)
            {
                var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height, Background = Brushes.White };
                var visual = Build(label, pageSize);
                page.Children.Add(visual);
                document.Pages.Add(new PageContent { Child = page });
            }

            // PrintDocument sends the job straight to the selected queue without ever showing the
            // dialog.
            dialog.PrintDocument(document.DocumentPaginator, $"Étiquettes ({labels.Count})");
            return true;
        }
        catch (Exception ex) when (ex is PrintSystemException or InvalidOperationException or Win32Exception)
        {
            // Only print-system, invalid-operation and Win32 errors are caught here; any other
            // exception propagates to the caller.
            _logger.LogError(ex, "Échec d'impression des étiquettes");
            _toasts.Error("Impression impossible : " + ex.Message);
            return false;
        }
    }

    /// <summary>One label at the given size.</summary>
    public static FrameworkElement Build(LabelData l, Size size)
    {
        // A 1.5 mm padding, about 5.67 DIP, used around the header, under the number line and on
        // each side of the barcode.
        double pad = 1.5 * MmToDip;
        // LastChildFill makes the barcode, which is added last, take whatever height is left
        // between the top header and the bottom number.
        var root = new DockPanel { Width = size.Width, Height = size.Height, Background = Brushes.White, LastChildFill = true };

        var header = new StackPanel { Margin = new Thickness(pad, pad * 0.6, pad, pad * 0.6) };
        DockPanel.SetDock(header, Dock.Top);
        // A null brand prints the article alone; otherwise brand and article are joined with a
        // middle dot.
        header.Children.Add(Text(l.Brand is null ? l.Article : $"{l.Brand} · {l.Article}", 8.5, FontWeights.SemiBold));
        var priceRow = new Grid();
        // The star column lets a long variant be trimmed with an ellipsis while the auto-sized
        // price column keeps the price whole.
        priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        priceRow.Children.Add(Text(l.Variant, 9.5, FontWeights.Bold));
        var price = Text(Money.Format(l.Price, l.Currency), 11, FontWeights.Black);
        Grid.SetColumn(price, 1);
        priceRow.Children.Add(price);
        header.Children.Add(priceRow);
        root.Children.Add(header);

        var number = Text(l.Barcode, 7.5, FontWeights.Normal);
        number.TextAlignment = TextAlignment.Center;
        number.FontFamily = new FontFamily("Consolas");
        number.Margin = new Thickness(pad, 0, pad, pad * 0.4);
        DockPanel.SetDock(number, Dock.Bottom);
        root.Children.Add(number);

        // The number is docked before the bars are added, so the bars become the fill child; they
        // get the page width minus both paddings.
        root.Children.Add(Bars(l.Barcode, size.Width - 2 * pad, pad));
        return root;
    }

    /// <summary>Code128 barcode as vector bars.</summary>
    private static FrameworkElement Bars(string text, double width, double pad)
    {
        // Each entry is a width in modules; even-index entries are drawn as bars and odd ones are
        // left as gaps.
        var modules = Code128.Encode(text);
        // Twenty extra modules are reserved for a ten-module quiet zone on each side: with 177.6
        // DIP available and 90 modules, each module is 177.6 / 110 ≈ 1.61 DIP.
        double moduleW = width / (modules.Sum() + 20);
        var geometry = new GeometryGroup();
        int x = 0;
        for (int i = 0; i < modules.Count; i++)
        {
            if (i % 2 == 0)
                geometry.Children.Add(new RectangleGeometry(new Rect(x, 0, modules[i], 1)));
            x += modules[i];
        }
        // The geometry is built in module units at height 1, and Stretch.Fill scales its bounds
        // into the space the margins leave (the module total times moduleW) at the full available
        // height.
        var path = new Path { Data = geometry, Fill = Brushes.Black, Stretch = Stretch.Fill, SnapsToDevicePixels = true };
        // Quiet zone on each side.
        path.Margin = new Thickness(pad + 10 * moduleW, 0, pad + 10 * moduleW, 0);
        return path;
    }

    /// <summary>
    /// Shared label text style: black Segoe UI on a single line, trimmed with an ellipsis when it
    /// overflows.
    /// </summary>
    private static TextBlock Text(string text, double size, FontWeight weight) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = Brushes.Black,
        FontFamily = new FontFamily("Segoe UI"),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
}
