/*
 * Tests helpers that need no window: building receipts from a sale as completed, reprinted and
 * cancelled; writing summaries and tables to Excel and PDF; and encoding Code 128 as bar and space
 * widths. The sale test runs on a TestApp, while the export and barcode tests call static helpers
 * directly.
 */
using ClosedXML.Excel;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Tests;

public class DesktopHelpersTests
{
    [Fact]
    public async Task ReceiptOfASaleWithDiscountAndChangeThenItsDuplicateAndCancellation()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var settingsService = app.Get<SettingsService>();
        var settings = await settingsService.GetAsync();
        // The shop name and ticket width are saved first, so Receipt.From picks them up from the
        // settings read back afterwards.
        settings.ShopName = "Boutique Lina";
        settings.TicketWidthMm = 58;
        await settingsService.SaveInternalAsync(settings);
        var product = await app.ProductAsync("Robe", 1000, 2500, 5, "M", "L");
        await app.Get<CashService>().OpenAsync(0);
        var sales = app.Get<SaleService>();
        var cash = (await sales.PaymentMethodsAsync()).First(m => m.Kind == PaymentKind.Cash);
        var m = product.Variants.Single(v => v.Size.Label == "M");
        var l = product.Variants.Single(v => v.Size.Label == "L");

        // 2 x 2500 less 500, plus 1 x 2500: 7500 - 500 = 7000, paid 10000, change 3000.
        var sale = await sales.CompleteAsync(new SaleRequest(Guid.NewGuid(),
            [new SaleRequestLine(m.Id, 2, 500), new SaleRequestLine(l.Id, 1, 0)], cash.Id, 10000));
        // Receipt.From builds everything from the sale and the settings it is given.
        var receipt = Receipt.From(sale, await settingsService.GetAsync());

        Assert.Equal(("Boutique Lina", 58, sale.Number, "Le Patron"), (receipt.ShopName, receipt.WidthMm, receipt.Number, receipt.Cashier));
        Assert.Equal(
            [new ReceiptLine("Robe — M", 2, 2500, 500, 4500), new ReceiptLine("Robe — L", 1, 2500, 0, 2500)],
            receipt.Lines);
        // The subtotal is gross before discounts; the amount received and the change come from the
        // payment.
        Assert.Equal((7500m, 500m, 7000m, 10000m, 3000m), (receipt.Subtotal, receipt.Discount, receipt.Total, receipt.Received, receipt.Change));
        Assert.Equal("Espèces", receipt.PaymentMethod);
        Assert.False(receipt.Duplicate);
        Assert.False(receipt.Cancelled);

        // A reprint is the same receipt marked as a duplicate.
        var reprinted = await sales.MarkReprintAsync(sale.Id);
        // Receipt.From leaves Duplicate false, so a reprint is marked by copying the record with
        // Duplicate set.
        var duplicate = Receipt.From(reprinted!, settings) with { Duplicate = true };
        Assert.True(duplicate.Duplicate);
        Assert.Equal(receipt.Lines, duplicate.Lines);
        Assert.Equal((receipt.Total, receipt.Change, receipt.Cashier), (duplicate.Total, duplicate.Change, duplicate.Cashier));

        await sales.CancelAsync(sale.Id, "Erreur de caisse");
        // A cancelled sale yields a receipt flagged Cancelled that still shows the original total
        // of 7000.
        var cancelled = Receipt.From((await sales.GetAsync(sale.Id))!, settings);
        Assert.True(cancelled.Cancelled);
        Assert.Equal(7000m, cancelled.Total);
    }

    [Fact]
    public void ExcelKeepsSummaryAndNumbersAndPdfBreaksLongTablesOverPages()
    {
        // A temporary folder of its own, removed in the finally block whatever the outcome.
        var dir = Directory.CreateTempSubdirectory("elreria-export-").FullName;
        try
        {
            var summary = new List<(string, string)> { ("Période", "Ce mois"), ("Chiffre d'affaires net", "7 000,00 DA") };
            // 120 rows. The amount column grows by 2500.5 per row, and the last column is always
            // null to check that empty cells stay empty.
            var rows = Enumerable.Range(1, 120)
                .Select(i => (IReadOnlyList<object?>)[$"Article {i}", i, 2500.5m * i, null]).ToList();
            ExportService.Section[] sections = [new("Meilleures ventes", ["Article", "Quantité", "CA (DA)", "Note"], rows)];

            var xlsx = Path.Combine(dir, "rapport.xlsx");
            ExportService.ToExcel(xlsx, "Rapport des ventes", summary, sections);
            using (var book = new XLWorkbook(xlsx))
            {
                // The summary sheet holds the title in A1 and the label/value pairs from row 3
                // onward.
                var first = book.Worksheet("Résumé");
                Assert.Equal("Rapport des ventes", first.Cell(1, 1).GetString());
                Assert.Equal(("Période", "Ce mois"), (first.Cell(3, 1).GetString(), first.Cell(3, 2).GetString()));
                Assert.Equal("7 000,00 DA", first.Cell(4, 2).GetString());
                var table = book.Worksheet("Meilleures ventes");
                Assert.Equal(["Article", "Quantité", "CA (DA)", "Note"], Enumerable.Range(1, 4).Select(c => table.Cell(1, c).GetString()));
                // Row 1 holds the headers, so item 2 sits on row 3, and its amount is 2500.5 × 2 =
                // 5001.
                Assert.Equal("Article 2", table.Cell(3, 1).GetString());
                Assert.Equal(5001m, table.Cell(3, 3).GetValue<decimal>());
                Assert.True(table.Cell(3, 2).Value.IsNumber);
                Assert.True(table.Cell(3, 4).IsEmpty());
                // 121 used rows: the header plus 120 data rows.
                Assert.Equal(121, table.LastRowUsed()!.RowNumber());
            }

            var pdf = Path.Combine(dir, "rapport.pdf");
            ExportService.ToPdf(pdf, "Boutique Lina", "Rapport des ventes", summary, sections);
            // Every PDF file begins with the %PDF- signature.
            Assert.Equal("%PDF-"u8.ToArray(), File.ReadAllBytes(pdf)[..5]);
            // 120 rows of 16 points do not fit on one A4 page.
            using var read = PdfSharpCore.Pdf.IO.PdfReader.Open(pdf, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
            Assert.True(read.PageCount >= 3);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Code128EncodesStartDataCheckAndStopAsModuleWidths()
    {
        // "AB1" in set B: Start B = 104 (211214), 'A' = 33 (111323), 'B' = 34 (131123), '1' = 17 (123221).
        // Check = (104 + 1x33 + 2x34 + 3x17) mod 103 = 256 mod 103 = 50 (231131); then Stop (2331112).
        int[] expected = [2, 1, 1, 2, 1, 4, 1, 1, 1, 3, 2, 3, 1, 3, 1, 1, 2, 3, 1, 2, 3, 2, 2, 1, 2, 3, 1, 1, 3, 1, 2, 3, 3, 1, 1, 1, 2];
        Assert.Equal(expected, Code128.Encode("AB1"));
        // 5 symbols of 11 modules and the 13-module stop; bars come first and last.
        Assert.Equal(68, expected.Sum());
        // "é" is not ASCII, so it has no code in set B and encoding throws.
        Assert.Throws<ArgumentException>(() => Code128.Encode("é"));
    }
}
