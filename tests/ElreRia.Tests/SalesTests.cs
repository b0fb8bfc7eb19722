/*
 * Drives the till flow: carts built from barcode lookups are completed, held, resumed, cancelled
 * or returned through SaleService, and the till is opened and closed through CashService.
 * ShopAsync returns an app that is not yet disposed, so each test takes ownership of it with await
 * using. Stock is checked by reading variants straight from the database with QuantityAsync, apart
 * from what services return.
 */
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace ElreRia.Tests;

/// <summary>Jobs 7-10: selling, held tickets, the cash register, history with cancel and return.</summary>
public class SalesTests
{
    /// <summary>The owner signed in, the till open with a float, an article "Robe" in S and M (5 each, 2500 DA).</summary>
    private static async Task<(TestApp app, ProductVariant s, ProductVariant m)> ShopAsync(decimal openingFloat = 1000)
    {
        var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var p = await app.ProductAsync("Robe", 1000, 2500, 5, "S", "M");
        // The till is opened last, so every test starts able to sell.
        await app.Get<CashService>().OpenAsync(openingFloat);
        return (app, p.Variants.Single(v => v.Size.Label == "S"), p.Variants.Single(v => v.Size.Label == "M"));
    }

    /// <summary>
    /// First throws if no payment method of that kind exists.
    /// </summary>
    private static async Task<int> MethodAsync(TestApp app, PaymentKind kind) =>
        (await app.Get<SaleService>().PaymentMethodsAsync()).First(m => m.Kind == kind).Id;

    /// <summary>
    /// Adds each variant as a scan would, by looking up its barcode, in the given order.
    /// </summary>
    private static async Task<Cart> CartAsync(TestApp app, params (ProductVariant v, decimal qty)[] items)
    {
        var cart = new Cart();
        foreach (var (v, qty) in items)
            cart.Add((await app.Get<CatalogService>().FindByBarcodeAsync(v.Barcode!))!, qty);
        return cart;
    }

    /// <summary>
    /// Reads the stored quantity through a fresh context, so it reflects what has been saved rather
    /// than any in-memory variant.
    /// </summary>
    private static async Task<decimal> QuantityAsync(TestApp app, int variantId)
    {
        await using var db = await app.DbAsync();
        return (await db.ProductVariants.FindAsync(variantId))!.Quantity;
    }

    // Job 7
    [Fact]
    public async Task CashSaleOfTwoVariantsGivesChangeNumbersItAndLowersStockOnce()
    {
        var (app, s, m) = await ShopAsync();
        await using var _ = app;
        var sales = app.Get<SaleService>();
        var catalog = app.Get<CatalogService>();

        // A leading space around a scanned barcode is ignored.
        Assert.Equal(s.Id, (await catalog.FindByBarcodeAsync(" " + s.Barcode))!.Id);
        Assert.Equal([s.Id, m.Id], (await catalog.SearchVariantsAsync("rob")).Select(v => v.Id).Order());

        var cart = await CartAsync(app, (s, 2), (m, 1));
        // 2 × 2500 + 1 × 2500.
        Assert.Equal(7500, cart.Total);
        // Numbers have a V prefix, a year and a six-digit counter. Peeking does not consume a
        // number: the sale then takes the same one.
        Assert.Equal("V2026-000001", await sales.PeekNextNumberAsync());
        var req = cart.ToRequest(await MethodAsync(app, PaymentKind.Cash), 10000);
        var sale = await sales.CompleteAsync(req);

        Assert.Equal("V2026-000001", sale.Number);
        // Change is 10000 − 7500 = 2500, and cost is 3 pieces × 1000.
        Assert.Equal((7500m, 2500m, 3000m), (sale.Total, sale.ChangeGiven, sale.TotalCost));
        Assert.Equal([s.Id, m.Id], sale.Lines.Select(l => l.VariantId));
        // Stock drops from 5 to 3 and from 5 to 4.
        Assert.Equal((3m, 4m), (await QuantityAsync(app, s.Id), await QuantityAsync(app, m.Id)));

        // The same basket paid twice (double click) sells once.
        Assert.Equal(sale.Id, (await sales.CompleteAsync(req)).Id);
        // No second sale was made, stock is unchanged, and the counter advanced only once.
        Assert.Equal(3, await QuantityAsync(app, s.Id));
        Assert.Equal("V2026-000002", await sales.PeekNextNumberAsync());

        await using var db = await app.DbAsync();
        Assert.Equal(1, await db.Sales.CountAsync());
        var moves = await db.StockMovements.Where(x => x.Type == StockMovementType.Sale).OrderBy(x => x.Id).ToListAsync();
        // Each line writes a negative Sale movement linked to the sale.
        Assert.Equal([(s.Id, -2m, sale.Id), (m.Id, -1m, sale.Id)], moves.Select(x => (x.VariantId, x.Quantity, x.SaleId ?? 0)));
    }

    [Fact]
    public async Task SaleRefusesShortPaymentDiscountAboveCeilingAndSaleBeyondStock()
    {
        var (app, s, m) = await ShopAsync();
        await using var _ = app;
        var sales = app.Get<SaleService>();
        var settings = app.Get<SettingsService>();
        var cfg = await settings.GetAsync();
        // With blocking on, selling more than the stock is refused.
        cfg.BlockOutOfStockSales = true;
        await settings.SaveAsync(cfg);
        // The employee becomes the acting user, with a discount ceiling of 300.
        await app.EmployeeAsync(Permission.Sales | Permission.ApplyDiscount, maxDiscount: 300);
        var cash = await MethodAsync(app, PaymentKind.Cash);

        var cart = await CartAsync(app, (s, 1), (m, 1));
        // The cart totals 5000, so 4999 is short by one.
        var short_ = await Assert.ThrowsAsync<BusinessException>(() => sales.CompleteAsync(cart.ToRequest(cash, 4999)));
        Assert.Contains("insuffisant", short_.Message);

        // The ceiling holds for the ticket's whole discount, not each line.
        cart.SetDiscount(cart.Lines[0], 200);
        cart.SetDiscount(cart.Lines[1], 200);
        // 200 + 200 = 400 is above the 300 ceiling.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => sales.CompleteAsync(cart.ToRequest(cash, 5000)));

        // Six pieces against the 5 in stock.
        var beyond = await CartAsync(app, (s, 6));
        var stock = await Assert.ThrowsAsync<BusinessException>(() => sales.CompleteAsync(beyond.ToRequest(cash, 20000)));
        Assert.Contains("Stock insuffisant", stock.Message);

        // Nothing was sold nor numbered; within the ceiling the sale goes through.
        Assert.Equal("V2026-000001", await sales.PeekNextNumberAsync());
        cart.SetDiscount(cart.Lines[1], 100);
        var sale = await sales.CompleteAsync(cart.ToRequest(cash, 4700));
        // 200 + 100 reaches the ceiling exactly. The total is 5000 − 300 = 4700, paid exactly, so
        // there is no change.
        Assert.Equal((300m, 4700m, 0m), (sale.DiscountTotal, sale.Total, sale.ChangeGiven));
    }

    [Fact]
    public async Task TillBasketMergesRepeatsCapsDiscountsAndDebouncesScans()
    {
        var (app, s, _) = await ShopAsync();
        await using var __ = app;
        var cart = new Cart();
        var line = cart.Add(s, 2);
        // Adding the same variant returns the existing line, now 3 pieces at 7500.
        Assert.Same(line, cart.Add(s));
        Assert.Equal((1, 7500m), (cart.Lines.Count, cart.Total));
        cart.SetDiscount(line, 5000);
        // A discount may reach the line gross of 7500 but not exceed it.
        Assert.Throws<BusinessException>(() => cart.SetDiscount(line, 7501));
        // A fractional quantity is refused for this variant.
        Assert.Throws<BusinessException>(() => cart.Add(s, 1.5m));
        // Fewer pieces cap the discount at the new gross; zero pieces drop the line.
        cart.SetQuantity(line, 1);
        // The 5000 discount is cut to the new gross of 2500, so the total is 0.
        Assert.Equal((2500m, 0m), (line.Discount, cart.Total));
        cart.SetQuantity(line, 0);
        Assert.True(cart.IsEmpty);

        // The window is 500 ms and timestamps are in ticks. A at 0 is kept; A at 300 is dropped; B
        // at 400 is kept because the code differs; A at 1000 is kept and A at 1400 dropped.
        var scans = new ScanDebouncer(500);
        var ms = TimeSpan.TicksPerMillisecond;
        Assert.Equal([true, false, true, true, false], new[] { ("A", 0), ("A", 300), ("B", 400), ("A", 1000), ("A", 1400) }
            .Select(x => scans.Accept(x.Item1, x.Item2 * ms)));
    }

    // Job 8
    [Fact]
    public async Task HeldTicketIsListedResumedAndRemovedWhenPaidOrDeleted()
    {
        var (app, s, m) = await ShopAsync();
        await using var _ = app;
        var sales = app.Get<SaleService>();
        var cart = await CartAsync(app, (s, 1), (m, 2));
        cart.SetDiscount(cart.Lines[0], 500);
        // The label is trimmed, and holding takes no stock, as the unchanged M quantity shows.
        await sales.HoldAsync(cart, " Mme Ali ");

        var held = Assert.Single(await sales.HeldAsync());
        // (2500 − 500) + 2 × 2500 = 7000 over two lines.
        Assert.Equal(("Mme Ali", 7000m, 2), (held.HeldLabel, held.Total, held.Lines.Count));
        Assert.Equal(5, await QuantityAsync(app, m.Id));

        var resumed = new Cart();
        await sales.ResumeAsync(held.Id, resumed);
        // The resumed cart remembers which held ticket it came from, with its total and discount.
        Assert.Equal((held.Id, 7000m, 500m), (resumed.HeldSaleId, resumed.Total, resumed.DiscountTotal));
        // Holding a resumed ticket again replaces it rather than adding a second one.
        await sales.HoldAsync(resumed, null);
        held = Assert.Single(await sales.HeldAsync());
        await sales.ResumeAsync(held.Id, resumed);

        // Paid by card with nothing received.
        var sale = await sales.CompleteAsync(resumed.ToRequest(await MethodAsync(app, PaymentKind.Card), 0));
        Assert.Equal((SaleStatus.Completed, 7000m, 2), (sale.Status, sale.Total, sale.Lines.Count));
        // Paying the resumed ticket removes it from the held list and takes the two M pieces from
        // stock.
        Assert.Empty(await sales.HeldAsync());
        Assert.Equal(3, await QuantityAsync(app, m.Id));

        await sales.HoldAsync(await CartAsync(app, (s, 1)), "autre");
        await sales.DeleteHeldAsync(Assert.Single(await sales.HeldAsync()).Id);
        Assert.Empty(await sales.HeldAsync());
        // The held tickets' lines went with them: only the paid sale's remain.
        await using var db = await app.DbAsync();
        Assert.Equal(2, await db.SaleLines.CountAsync());
    }

    // Job 9
    [Fact]
    public async Task CashRegisterClosesWithExpectedCashAndDifference()
    {
        var (app, s, m) = await ShopAsync(openingFloat: 1000);
        await using var _ = app;
        var sales = app.Get<SaleService>();
        var till = app.Get<CashService>();
        // A second opening is refused while a session is open.
        await Assert.ThrowsAsync<BusinessException>(() => till.OpenAsync(0));

        await till.AddExpenseAsync(200, "Café");
        var cashSale = await sales.CompleteAsync((await CartAsync(app, (s, 2))).ToRequest(await MethodAsync(app, PaymentKind.Cash), 5000));
        await sales.CompleteAsync((await CartAsync(app, (m, 1))).ToRequest(await MethodAsync(app, PaymentKind.Card), 0));
        await sales.ReturnAsync(new ReturnRequest(cashSale.Id, [new(cashSale.Lines[0].Id, 1, true)], ReturnType.Refund, "Taille", PaymentKind.Cash));
        // A cash sale cancelled in the same session: its cash came in and went back out.
        var undone = await sales.CompleteAsync((await CartAsync(app, (m, 1))).ToRequest(await MethodAsync(app, PaymentKind.Cash), 2500));
        await sales.CancelAsync(undone.Id, "Erreur");

        var open = (await till.CurrentAsync())!;
        var sum = await till.SummaryAsync(open.Id);
        // Cash sales are 5000 + 2500 = 7500, including the cancelled sale. Refunds are 2500 for
        // the returned piece plus 2500 for the cancellation. Expected cash is 1000 float + 7500 −
        // 5000 − 200 expense = 3300. The sale count includes the cancelled sale.
        Assert.Equal((7500m, 2500m, 5000m, 200m, 3, 3300m), (sum.CashSales, sum.CardSales, sum.Refunds, sum.Expenses, sum.SaleCount, sum.ExpectedCash));

        var closed = await till.CloseAsync(3250, " compté ");
        // The difference is counted minus expected, 3250 − 3300 = −50; the notes are trimmed.
        Assert.Equal((3300m, 3250m, -50m, "compté"), (closed.Session.ExpectedCash, closed.Session.CountedCash, closed.Session.Difference, closed.Session.Notes));
        Assert.Null(await till.CurrentAsync());
        var past = Assert.Single(await till.HistoryAsync());
        // The closed session keeps who closed it and its cash sales.
        Assert.Equal((open.Id, "patron", 7500m), (past.Id, past.ClosedBy?.Username, past.CashSales));

        // With the till closed, nothing is sold.
        var later = await CartAsync(app, (s, 1));
        // Reuses the cash method from the earlier sale; the refusal comes from the till being
        // closed.
        await Assert.ThrowsAsync<BusinessException>(() => sales.CompleteAsync(later.ToRequest(cashSale.PaymentMethodId!.Value, 2500)));
    }

    // Job 10
    [Fact]
    public async Task HistoryFindsByPeriodAndPartialReturnThenCancelTakeBackOnlyTheRest()
    {
        var (app, s, m) = await ShopAsync();
        await using var _ = app;
        var sales = app.Get<SaleService>();
        var cash = await MethodAsync(app, PaymentKind.Cash);
        var day1 = app.Clock.Now.DateTime.Date;
        var first = await sales.CompleteAsync((await CartAsync(app, (m, 1))).ToRequest(cash, 2500));
        app.Clock.Advance(TimeSpan.FromDays(1));
        var cart = await CartAsync(app, (s, 3));
        // 3 × 2500 − 1499.99 = 6000.01, paid exactly.
        cart.SetDiscount(cart.Lines[0], 1499.99m);
        var sale = await sales.CompleteAsync(cart.ToRequest(cash, 6000.01m));

        // Only the first day's sale falls in the first range. The second range also matches on a
        // fragment of the sale number.
        Assert.Equal([first.Id], (await sales.SearchAsync(day1, day1.AddDays(1))).Select(x => x.Id));
        Assert.Equal([sale.Id], (await sales.SearchAsync(day1, day1.AddDays(2), "000002")).Select(x => x.Id));
        var detail = (await sales.GetAsync(sale.Id))!;
        var line = Assert.Single(detail.Lines);
        Assert.Equal((6000.01m, "patron"), (detail.Total, detail.User?.Username));

        // Pieces come back one at a time: each refund is a rounded third of the discounted line,
        // and the three refunds add up to the line total.
        var ret = await sales.ReturnAsync(new ReturnRequest(sale.Id, [new(line.Id, 1, true)], ReturnType.Refund, "Trop petit"));
        Assert.Equal(2000, ret.RefundAmount);
        // Restock puts the piece back: 5 − 3 + 1 = 3.
        Assert.Equal(3, await QuantityAsync(app, s.Id));
        ret = await sales.ReturnAsync(new ReturnRequest(sale.Id, [new(line.Id, 1, true)], ReturnType.Refund, "Trop petit"));
        // The refunds so far are 2000 + 2000.01, and the cancellation below returns the last 2000,
        // for 6000.01 in all.
        Assert.Equal(2000.01m, ret.RefundAmount);
        // Only one piece is still returnable, so three are refused.
        await Assert.ThrowsAsync<BusinessException>(() =>
            sales.ReturnAsync(new ReturnRequest(sale.Id, [new(line.Id, 3, true)], ReturnType.Refund, "Trop")));

        var cancel = await sales.CancelAsync(sale.Id, "Erreur de caisse");
        // Cancelling takes back only the one piece not yet returned.
        Assert.Equal((2000m, 1m), (cancel.RefundAmount, cancel.Lines.Sum(l => l.Quantity)));
        Assert.Equal(5, await QuantityAsync(app, s.Id));
        // Two returns plus the cancellation make three return records.
        Assert.Equal(3, (await sales.ReturnsForSaleAsync(sale.Id)).Count);
        Assert.Equal(SaleStatus.Cancelled, (await sales.GetAsync(sale.Id))!.Status);
        // A cancelled sale cannot be cancelled again, and a blank reason is refused.
        await Assert.ThrowsAsync<BusinessException>(() => sales.CancelAsync(sale.Id, "encore"));
        await Assert.ThrowsAsync<BusinessException>(() => sales.CancelAsync(first.Id, " "));

        await sales.MarkPrintedAsync(first.Id);
        // One print followed by one reprint gives a print count of 2.
        Assert.Equal(2, (await sales.MarkReprintAsync(first.Id))!.PrintCount);
    }
}
