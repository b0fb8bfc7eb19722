using System.Globalization;
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace ElreRia.Application;

/// <summary>Writes a titled summary and its tables to an Excel workbook or a PDF document.</summary>
public static class ExportService
{
    /// <summary>One table: its title, column headers and rows (numbers stay numbers in Excel).</summary>
    public sealed record Section(string Title, IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<object?>> Rows);

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>A "Résumé" sheet with the title and label/value pairs, then one sheet per section.</summary>
    public static void ToExcel(string path, string title, IReadOnlyList<(string Label, string Value)> summary, IReadOnlyList<Section> sections)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Résumé");
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        for (int i = 0; i < summary.Count; i++)
        {
            sheet.Cell(i + 3, 1).Value = summary[i].Label;
            sheet.Cell(i + 3, 2).Value = summary[i].Value;
        }
        sheet.Columns().AdjustToContents();

        foreach (var section in sections)
        {
            var ws = book.AddWorksheet(section.Title);
            for (int c = 0; c < section.Headers.Count; c++) ws.Cell(1, c + 1).Value = section.Headers[c];
            ws.Row(1).Style.Font.Bold = true;
            for (int r = 0; r < section.Rows.Count; r++)
                for (int c = 0; c < section.Rows[r].Count; c++)
                    ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(section.Rows[r][c]);
            ws.Columns().AdjustToContents();
        }
        book.SaveAs(path);
    }

    /// <summary>An A4 document: shop, title, date, the summary pairs, then each section as a table.</summary>
    public static void ToPdf(string path, string shop, string title, IReadOnlyList<(string Label, string Value)> summary, IReadOnlyList<Section> sections)
    {
        const double margin = 40, rowHeight = 16;
        using var doc = new PdfDocument();
        doc.Info.Title = title;
        var regular = new XFont("Arial", 9);
        var bold = new XFont("Arial", 9, XFontStyle.Bold);
        XGraphics? gfx = null;
        double y = 0;

        // Draws one row of equal-width cells, on a new page when the row would not fit.
        void Row(IReadOnlyList<string> cells, XFont font)
        {
            if (gfx is null || y + rowHeight > gfx.PageSize.Height - margin)
            {
                gfx?.Dispose();
                var page = doc.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                y = margin;
            }
            double width = (gfx.PageSize.Width - 2 * margin) / cells.Count;
            for (int i = 0; i < cells.Count; i++)
                gfx.DrawString(Fit(gfx, cells[i], font, width - 4), font, XBrushes.Black,
                    new XRect(margin + i * width, y, width - 4, rowHeight), XStringFormats.TopLeft);
            y += rowHeight;
        }

        Row([shop], new XFont("Arial", 13, XFontStyle.Bold));
        Row([title], new XFont("Arial", 11, XFontStyle.Bold));
        Row([DateTime.Now.ToString("dd/MM/yyyy HH:mm")], regular);
        y += rowHeight;
        foreach (var (label, value) in summary) Row([label, value], regular);
        foreach (var section in sections)
        {
            y += rowHeight;
            Row([section.Title], bold);
            Row(section.Headers, bold);
            foreach (var row in section.Rows) Row(row.Select(Text).ToList(), regular);
        }
        gfx?.Dispose();
        doc.Save(path);
    }

    private static string Text(object? value) => value switch
    {
        decimal d => d.ToString("N2", Fr),
        DateTime t => t.ToString("dd/MM/yyyy HH:mm"),
        _ => Convert.ToString(value, Fr) ?? "",
    };

    /// <summary>Cuts a text that is wider than its cell and ends it with an ellipsis.</summary>
    private static string Fit(XGraphics gfx, string text, XFont font, double width)
    {
        if (gfx.MeasureString(text, font).Width <= width) return text;
        while (text.Length > 0 && gfx.MeasureString(text + "…", font).Width > width) text = text[..^1];
        return text + "…";
    }
}
