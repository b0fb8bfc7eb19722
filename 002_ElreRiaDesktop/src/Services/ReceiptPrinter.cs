/*
 * Builds receipts and short summaries as WPF element trees sized to the thermal paper width, then
 * prints them as visuals on a Windows print queue. PrintReceiptAsync and PrintSummaryAsync start a
 * white StackPanel through NewPanel and fill it with the Add, Pair and Rule helpers. They then
 * hand it to Print, which picks the queue named in settings or the default one, lays the panel out
 * and sends it. Automatic receipt prints are refused on queues that IsFilePrinter judges to write
 * files. Failures become error toasts and a false result.
 */
using System.ComponentModel;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using ElreRia.Application;

namespace ElreRia.Desktop.Services;

/// <summary>
/// Prints a 58/80mm thermal receipt through the Windows print stack — no driver-specific
/// formatting commands, so any thermal printer works as long as its driver is installed
/// and set as the default (or picked in settings).
/// </summary>
public sealed class ReceiptPrinter
{
    private readonly SettingsService _settings;
    private readonly Toasts _toasts;
    private readonly ILogger<ReceiptPrinter> _logger;

    public ReceiptPrinter(SettingsService settings, Toasts toasts, ILogger<ReceiptPrinter> log)
    {
        _settings = settings;
        _toasts = toasts;
        _logger = log;
    }

    /// <summary>
    /// Returns the names of local and connected queues, sorted, or an empty list when the print
    /// system throws.
    /// </summary>
    public static IReadOnlyList<string> AvailablePrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName).OrderBy(n => n).ToList();
        }
        catch (PrintSystemException)
        {
            return [];
        }
    }

    public async Task<bool> PrintReceiptAsync(Receipt receipt, bool automatic = false)
    {
        // The visual is built before settings are read; the printer comes from settings while the
        // paper width comes from the receipt itself.
        var visual = BuildReceipt(receipt);
        var settings = await _settings.GetAsync();
        // The automatic flag only decides whether file-type queues are refused in Print.
        return Print(visual, settings.PrinterName, $"Ticket {receipt.Number}", automatic);
    }

    /// <summary>
    /// A print queue that lands in a file/XPS writer (e.g. "PORTPROMPT:") rather than a
    /// paper printer — enough to stop automatic printing from silently failing.
    /// </summary>
    private static bool IsFilePrinter(PrintQueue queue)
    {
        // A port that cannot be read is treated as unknown, and the name checks below decide.
        string? port = null;
        try { port = queue.QueuePort?.Name; } catch (PrintSystemException) { }
        // A port name starting with any of these prefixes, in any letter case, marks a file-type
        // output.
        if (port is not null &&
            (port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase) ||
             port.StartsWith("FILE", StringComparison.OrdinalIgnoreCase) ||
             port.StartsWith("SHRFAX", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Fallback on the queue name: a name containing PDF, XPS or OneNote, or exactly Fax,
        // counts as a file printer, so a queue named "Print to PDF" matches.
        string name = queue.FullName;
        return name.Contains("PDF", StringComparison.OrdinalIgnoreCase)
            || name.Contains("XPS", StringComparison.OrdinalIgnoreCase)
            || name.Contains("OneNote", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Fax", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A simple receipt-width text summary.</summary>
    public async Task<bool> PrintSummaryAsync(string title, IEnumerable<(string Label, string Value)> rows)
    {
        var settings = await _settings.GetAsync();
        // NewPanel sets the base font from the ticket width, and every later size is an offset
        // from it.
        var panel = NewPanel(settings.TicketWidthMm, out var font);
        Add(panel, settings.ShopName.ToUpperInvariant(), font + 2, FontWeights.Bold, TextAlignment.Center);
        Add(panel, title, font + 1, FontWeights.SemiBold, TextAlignment.Center);
        // The timestamp is taken when the summary is built, not from the summarised data.
        Add(panel, DateTime.Now.ToString("dd/MM/yyyy HH:mm"), font, FontWeights.Normal, TextAlignment.Center);
        Rule(panel);
        foreach (var (label, value) in rows)
            Pair(panel, label, value, font, bold: label.StartsWith("ÉCART") || label.StartsWith("TOTAL"));
        Rule(panel);
        // Summaries print in non-automatic mode, so file-type queues are not refused here.
        return Print(panel, settings.PrinterName, title);
    }

    public FrameworkElement BuildReceipt(Receipt r)
    {
        var panel = NewPanel(r.WidthMm, out var font);

        // A logo is added only when its path is set and the file exists.
        if (r.LogoPath is { } logo && File.Exists(logo))
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit, so the bitmap does not keep the file
                // open and decoding errors surface inside this try.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(logo);
                img.EndInit();
                // The logo is capped at 70 DIP high and 60% of the panel width.
                panel.Children.Add(new Image { Source = img, MaxHeight = 70, MaxWidth = panel.Width * 0.6, Margin = new Thickness(0, 0, 0, 6) });
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException or UnauthorizedAccessException)
            {
                // An unreadable logo is logged and the receipt is built without it.
                _logger.LogWarning(ex, "Logo illisible");
            }
        }

        Add(panel, r.ShopName.ToUpperInvariant(), font + 3, FontWeights.Bold, TextAlignment.Center);
        if (!string.IsNullOrWhiteSpace(r.Address)) Add(panel, r.Address, font, FontWeights.Normal, TextAlignment.Center);
        if (!string.IsNullOrWhiteSpace(r.Phone)) Add(panel, "Tél : " + r.Phone, font, FontWeights.Normal, TextAlignment.Center);
        if (r.Duplicate) Add(panel, "*** DUPLICATA ***", font + 1, FontWeights.Bold, TextAlignment.Center);
        if (r.Cancelled) Add(panel, "*** VENTE ANNULÉE ***", font + 1, FontWeights.Bold, TextAlignment.Center);
        Rule(panel);

        // On 58 mm paper the number and date get separate lines; any other width puts them on one
        // row, number left and date right.
        if (r.WidthMm == 58)
        {
            Add(panel, "N° " + r.Number, font, FontWeights.SemiBold, TextAlignment.Left);
            Add(panel, r.Date.ToString("dd/MM/yyyy HH:mm"), font, FontWeights.Normal, TextAlignment.Left);
        }
        else
        {
            Pair(panel, "N° " + r.Number, r.Date.ToString("dd/MM/yyyy HH:mm"), font);
        }
        Add(panel, "Caissier : " + r.Cashier, font, FontWeights.Normal, TextAlignment.Left);
        if (r.Customer is not null) Add(panel, "Client : " + r.Customer, font, FontWeights.Normal, TextAlignment.Left);
        Rule(panel);

        foreach (var line in r.Lines)
        {
            Add(panel, line.Name, font, FontWeights.SemiBold, TextAlignment.Left);
            // The amount column shows the line before its discount, Total plus Discount: a line
            // with Total 900 and Discount 100 shows 1000 here and -100 on the next row.
            Pair(panel, $"  {line.Quantity:0.###} × {r.Amount(line.UnitPrice)}", r.Amount(line.Total + line.Discount), font);
            if (line.Discount > 0)
                Pair(panel, "  Remise", "-" + r.Amount(line.Discount), font);
        }

        Rule(panel);
        // Sub-total and discount rows appear only when the receipt has a positive discount;
        // otherwise TOTAL is shown alone.
        if (r.Discount > 0)
        {
            Pair(panel, "Sous-total", r.Amount(r.Subtotal), font);
            Pair(panel, "Remises", "-" + r.Amount(r.Discount), font);
        }
        // TOTAL is bold, 4 larger than the base font, and is the only amount followed by the
        // currency.
        Pair(panel, "TOTAL", r.Amount(r.Total) + " " + r.Currency, font + 4, bold: true);
        Pair(panel, "Paiement : " + r.PaymentMethod, r.Amount(r.Received), font);
        // The change row is skipped when nothing is handed back.
        if (r.Change > 0)
            Pair(panel, "Monnaie rendue", r.Amount(r.Change), font);
        Rule(panel);
        Add(panel, r.Footer, font, FontWeights.SemiBold, TextAlignment.Center);
        return panel;
    }

    private bool Print(FrameworkElement visual, string printerName, string description, bool automatic = false)
    {
        try
        {
            // The dialog is never shown; it only carries the chosen queue into PrintVisual.
            var dialog = new PrintDialog();
            using var server = new LocalPrintServer();
            PrintQueue queue;
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                queue = server.GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections,
                }).FirstOrDefault(q => q.FullName == printerName);
                if (queue is null)
                {
                    _toasts.Error($"Imprimante « {printerName} » introuvable. Vérifiez les paramètres.");
                    return false;
                }
            }
            else
            {
                // With no printer name configured, the system default queue is used.
                queue = LocalPrintServer.GetDefaultPrintQueue();
            }

            // The queue holds a native handle, released once the print is sent.
            using var ownedQueue = queue;

            // An automatic print must never land in a file/XPS "printer", where the
            // ticket would silently vanish.
            if (automatic && IsFilePrinter(queue))
            {
                // The refusal is a warning rather than an error, and nothing is sent to the queue.
                _toasts.Warning(
                    $"Ticket non imprimé : « {queue.FullName} » n'est pas une imprimante de tickets. " +
                    "Choisissez votre imprimante thermique dans Paramètres → Impression.");
                return false;
            }

            dialog.PrintQueue = queue;
            // A panel outside any window has no layout, so it is measured at its fixed width with
            // unbounded height and arranged at the resulting size before PrintVisual reads it.
            visual.Measure(new Size(visual.Width, double.PositiveInfinity));
            visual.Arrange(new Rect(new Point(0, 0), visual.DesiredSize));
            visual.UpdateLayout();
            dialog.PrintVisual(visual, description);
            return true;
        }
        catch (Exception ex) when (ex is PrintSystemException or InvalidOperationException or Win32Exception)
        {
            // Only print-system, invalid-operation and Win32 errors become a log entry and a
            // toast; other exceptions propagate.
            _logger.LogError(ex, "Échec d'impression {Description}", description);
            _toasts.Error("Impression impossible : " + ex.Message);
            return false;
        }
    }

    private static StackPanel NewPanel(int widthMm, out double font)
    {
        // Any width other than 58 is treated as the wider paper: 58 mm gives a base font of 10.5
        // and 48 mm printable, anything else gives 12 and 72 mm.
        font = widthMm == 58 ? 10.5 : 12;
        int printableMm = widthMm == 58 ? 48 : 72;
        // Width in DIP: 48 mm becomes 4608 / 25.4 ≈ 181.4, and 72 mm becomes about 272.1.
        return new StackPanel { Width = printableMm * 96 / 25.4, Background = System.Windows.Media.Brushes.White };
    }

    /// <summary>
    /// Text lines wrap instead of being cut, so long names and addresses take extra lines.
    /// </summary>
    private static void Add(Panel p, string text, double size, FontWeight weight, TextAlignment align) =>
        p.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Foreground = System.Windows.Media.Brushes.Black,
            Margin = new Thickness(0, 1, 0, 1),
        });

    /// <summary>
    /// Places the label in a star column, trimmed with an ellipsis, and the value in an auto column
    /// 6 DIP to the right, so the value keeps its full width and the label gives way.
    /// </summary>
    private static void Pair(Panel p, string left, string right, double size, bool bold = false)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var weight = bold ? FontWeights.Bold : FontWeights.Normal;
        var l = new TextBlock
        {
            Text = left,
            FontSize = size,
            FontWeight = weight,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = System.Windows.Media.Brushes.Black,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        };
        var r = new TextBlock
        {
            Text = right,
            FontSize = size,
            FontWeight = weight,
            Margin = new Thickness(6, 0, 0, 0),
            Foreground = System.Windows.Media.Brushes.Black,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        };
        Grid.SetColumn(r, 1);
        grid.Children.Add(l);
        grid.Children.Add(r);
        p.Children.Add(grid);
    }

    /// <summary>
    /// A separator drawn as the bottom border of an empty Border, 1 DIP thick at 60% opacity with 4
    /// DIP above and below.
    /// </summary>
    private static void Rule(Panel p) =>
        p.Children.Add(new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Opacity = 0.6,
            Margin = new Thickness(0, 4, 0, 4),
        });
}
