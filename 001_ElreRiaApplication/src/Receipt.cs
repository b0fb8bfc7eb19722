/*
 * Builds the data a till ticket prints. The shop's settings and a sale are merged into one
 * immutable record: Header copies the shop fields, then From or Test adds the sale part with a
 * `with` expression. Properties a path does not set keep their defaults, so Discount and Change
 * stay 0 on the test ticket, and Duplicate stays false until a caller sets it.
 */
using ElreRia.Domain;

namespace ElreRia.Application;

/// <summary>What a till ticket prints, taken from a sale and the shop settings; a reprint is the same
/// receipt with Duplicate set.</summary>
public sealed record Receipt
{
    public string ShopName { get; init; } = "";
    public string? Address { get; init; }
    public string? Phone { get; init; }
    public string? LogoPath { get; init; }
    /// <summary>
    /// Ticket width in millimetres; 80 applies only when a receipt is built without Header, which
    /// replaces it with the settings value.
    /// </summary>
    public int WidthMm { get; init; } = 80;
    public string Currency { get; init; } = "DA";
    public string Footer { get; init; } = "";
    public string Number { get; init; } = "";
    public DateTime Date { get; init; }
    public string Cashier { get; init; } = "";
    public string? Customer { get; init; }
    public IReadOnlyList<ReceiptLine> Lines { get; init; } = [];
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Total { get; init; }
    public string PaymentMethod { get; init; } = "";
    public decimal Received { get; init; }
    public decimal Change { get; init; }
    public bool Duplicate { get; init; }
    public bool Cancelled { get; init; }

    /// <summary>
    /// Two decimals in French form with grouped thousands and a comma, e.g. 1234.5 becomes "1
    /// 234,50".
    /// </summary>
    public string Amount(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

    /// <summary>
    /// A sale not yet completed prints its creation time. A missing user or payment method prints
    /// an empty string, and a missing customer leaves Customer null. Cancelled is taken from the
    /// sale's status.
    /// </summary>
    public static Receipt From(Sale sale, ShopSettings settings) => Header(settings) with
    {
        Number = sale.Number,
        Date = sale.CompletedAt ?? sale.CreatedAt,
        Cashier = sale.User?.DisplayName ?? "",
        Customer = sale.Customer?.Name,
        Lines = sale.Lines.Select(l => new ReceiptLine(l.DisplayName, l.Quantity, l.UnitPrice, l.Discount, l.LineTotal)).ToList(),
        Subtotal = sale.Subtotal,
        Discount = sale.DiscountTotal,
        Total = sale.Total,
        PaymentMethod = sale.PaymentMethod?.Name ?? "",
        Received = sale.AmountReceived,
        Change = sale.ChangeGiven,
        Cancelled = sale.Status == SaleStatus.Cancelled,
    };

    /// <summary>A sample ticket for the settings' test print.</summary>
    public static Receipt Test(ShopSettings settings) => Header(settings) with
    {
        Number = "TEST",
        Date = DateTime.Now,
        Cashier = "Test d'impression",
        Lines = [new ReceiptLine("Article d'essai", 1, 1000, 0, 1000)],
        Subtotal = 1000,
        Total = 1000,
        PaymentMethod = "Espèces",
        Received = 1000,
    };

    /// <summary>
    /// Copies only the shop-level fields; everything about the sale is left to the caller's `with`
    /// block.
    /// </summary>
    private static Receipt Header(ShopSettings s) => new()
    {
        ShopName = s.ShopName, Address = s.Address, Phone = s.Phone, LogoPath = s.LogoPath,
        WidthMm = s.TicketWidthMm, Currency = s.Currency, Footer = s.ReceiptFooter,
    };
}
