/*
 * Tests manual stock changes through StockService, the movement history and its filters, low-stock
 * alerts, the stock list, and reversal of movements through AdminService. Each test builds its own
 * TestApp with the owner signed in, and creates products in the "Vêtements" size grid with opening
 * stock. AdjustAsync returns the recorded movement, whose Quantity is the signed change rather
 * than the new level, and HistoryAsync lists movements newest first.
 */
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Tests;

public class StockTests
{
    [Fact]
    public async Task AdjustmentsMoveStockAndShowInHistoryAlertsAndList()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var stock = app.Get<StockService>();
        var grid = (await app.Get<CatalogService>().ListSizeGridsAsync()).First(g => g.Name == "Vêtements");
        var p = await app.Get<CatalogService>().CreateProductAsync(new ProductInput
        {
            Name = "Pantalon", PurchasePrice = 1000, SalePrice = 2500, MinStock = 2, SizeGridId = grid.Id,
            Variants = [.. grid.Sizes.Where(x => x.Label is "S" or "M").Select(x => new VariantInput(x.Id, null, InitialQuantity: 10))],
        });
        // Variant order follows the selected grid sizes, S before M, as the "Pantalon — S" check
        // below confirms.
        int s = p.Variants[0].Id, m = p.Variants[1].Id;

        Assert.Equal(5, (await stock.AdjustAsync(s, StockOperation.Entry, 5, "")).Quantity);
        // An exit is stored as a negative change, and a correction keeps the sign it was given.
        Assert.Equal(-4, (await stock.AdjustAsync(s, StockOperation.Exit, 4, "Casse")).Quantity);
        Assert.Equal(-2, (await stock.AdjustAsync(s, StockOperation.Correction, -2, "Erreur de saisie")).Quantity);
        var count = await stock.AdjustAsync(s, StockOperation.Inventory, 7, "Inventaire annuel");
        Assert.Equal((-2m, StockMovementType.Inventory), (count.Quantity, count.Type)); // 10 + 5 - 4 - 2 = 9, counted 7
        // All four are refused: an exit with a whitespace-only reason, a fractional quantity, a
        // negative entry and a zero correction. None is recorded, since the history below still
        // has five entries.
        await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(s, StockOperation.Exit, 1, " "));
        await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(s, StockOperation.Entry, 1.5m, ""));
        await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(s, StockOperation.Entry, -1, ""));
        await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(s, StockOperation.Correction, 0, "x"));

        var history = await stock.HistoryAsync(variantId: s);
        Assert.Equal([StockMovementType.Inventory, StockMovementType.Correction, StockMovementType.AdjustmentOut,
            StockMovementType.AdjustmentIn, StockMovementType.OpeningStock], history.Select(h => h.Type));
        Assert.Equal("Pantalon — S", history[0].Variant.FullName);
        // Per product the history holds the five S movements plus M's opening stock, 6 in all.
        Assert.Equal(6, (await stock.HistoryAsync(productId: p.Id)).Count);
        // The clock has not moved, so a start date of tomorrow filters out every movement.
        Assert.Empty(await stock.HistoryAsync(from: app.Clock.Now.DateTime.AddDays(1)));

        // S stands at 7 and M at 10, both above MinStock 2, so nothing is alerted yet.
        Assert.Empty(await stock.AlertsAsync());
        // M counted to 0 becomes a stock-out ("Rupture"); S counted to 1 is under MinStock 2,
        // giving "Faible".
        await stock.AdjustAsync(m, StockOperation.Inventory, 0, "Vol");
        await stock.AdjustAsync(s, StockOperation.Inventory, 1, "Comptage");
        // This product's M variant has 0 stock and would be alerted if it were active.
        var tee = await app.ProductAsync("Accessoire", 100, 300, 0, "M");
        await app.Get<CatalogService>().SetProductActiveAsync(tee.Id, false); // inactive: no alert
        var alerts = await stock.AlertsAsync();
        // A stock-out is listed before a low-stock alert.
        Assert.Equal([(m, "Rupture"), (s, "Faible")], alerts.Select(a => (a.Variant.Id, a.Kind)));

        var list = await app.Get<StockLookupService>().StockListAsync();
        // The inactive product is left out, so only the trousers remain.
        var row = Assert.Single(list);
        Assert.Equal([1m, 0m], row.Variants.OrderBy(v => v.Id).Select(v => v.Quantity));
        // Value is quantity times purchase price: (1 + 0) × 1000 = 1000.
        Assert.Equal(1000, row.StockValue);
    }

    [Fact]
    public async Task OwnerReversesAManualMovementButNotOneFromASaleOrPurchase()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var stock = app.Get<StockService>();
        var admin = app.Get<AdminService>();
        var v = (await app.ProductAsync("Gilet", 800, 2000, 3, "L")).Variants[0].Id;

        // Stock goes from 3 to 1, and the reversal below restores it to 3 with a +2 Correction
        // whose reason cites the reversed movement's id.
        var exit = await stock.AdjustAsync(v, StockOperation.Exit, 2, "Défilé");
        await admin.ReverseStockMovementAsync(exit.Id);
        var last = (await stock.HistoryAsync(variantId: v))[0];
        Assert.Equal((2m, StockMovementType.Correction), (last.Quantity, last.Type));
        Assert.Contains($"#{exit.Id}", last.Reason);

        await app.Get<PurchaseService>().CreateAsync(new PurchaseRequest(null, "F-1", app.Clock.Now.DateTime, null, [new(v, 5, 750)]));
        // The till must be open before SellAsync can complete a cash sale.
        await app.Get<CashService>().OpenAsync(0);
        await app.SellAsync(null, new SaleRequestLine(v, 1, 0));
        var history = await stock.HistoryAsync(variantId: v);
        Assert.Equal([StockMovementType.Sale, StockMovementType.Purchase], history.Take(2).Select(h => h.Type));
        foreach (var h in history.Take(2))
            await Assert.ThrowsAsync<BusinessException>(() => admin.ReverseStockMovementAsync(h.Id));
        // 3 after the reversal, plus the purchase of 5, minus the sale of 1, gives 7.
        Assert.Equal(7, (await app.Get<StockLookupService>().StockListAsync()).Single().Variants[0].Quantity);

        await app.EmployeeAsync(Permission.All);
        // Even with every permission an employee cannot reverse, here the oldest movement, the
        // opening stock; reversal stays with the owner.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => admin.ReverseStockMovementAsync(history[^1].Id));
    }
}
