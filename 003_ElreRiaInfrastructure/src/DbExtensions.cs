using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;

namespace ElreRia.Infrastructure;

/// <summary>Helpers the services share on a context: numbering, in-store barcodes, stock and audit.</summary>
public static class DbExtensions
{
    public static void Audit(this ElreRiaDbContext db, int? userId, string action, string? details, DateTime now) =>
        db.AuditEntries.Add(new AuditEntry { UserId = userId, Action = action, Details = details, CreatedAt = now });

    /// <summary>Next number of a yearly series: "V2026-000001".</summary>
    public static async Task<string> NextNumberAsync(this ElreRiaDbContext db, string prefix, DateTime now)
    {
        var name = $"{prefix}{now.Year}";
        var counter = await db.Counters.FirstOrDefaultAsync(x => x.Name == name);
        if (counter is null) db.Counters.Add(counter = new Counter { Name = name });
        counter.Value++;
        return $"{name}-{counter.Value:D6}";
    }

    /// <summary>Next unused in-store EAN-13: prefix 2, a running number, the check digit.</summary>
    public static async Task<string> NextBarcodeAsync(this ElreRiaDbContext db)
    {
        var pending = db.ChangeTracker.Entries<ProductVariant>().Select(e => e.Entity.Barcode).ToHashSet();
        var last = await db.ProductVariants.Where(v => v.Barcode!.Length == 13 && v.Barcode.StartsWith("2"))
            .OrderByDescending(v => v.Barcode).Select(v => v.Barcode).FirstOrDefaultAsync();
        var n = last is null ? 0 : long.Parse(last[1..12]);
        string code;
        do
        {
            var body = "2" + (++n).ToString("D11");
            var sum = 0;
            for (var i = 0; i < 12; i++) sum += (body[i] - '0') * (i % 2 == 0 ? 1 : 3);
            code = body + (10 - sum % 10) % 10;
        } while (pending.Contains(code));
        return code;
    }

    /// <summary>Changes the variant's quantity and adds the movement that records it.</summary>
    public static StockMovement ApplyStock(this ElreRiaDbContext db, ProductVariant variant, decimal quantity,
        StockMovementType type, int? userId, DateTime now, string? reason = null, decimal? unitCost = null,
        int? saleId = null, int? purchaseId = null, int? returnId = null)
    {
        variant.Quantity += quantity;
        variant.UpdatedAt = now;
        var movement = new StockMovement
        {
            Variant = variant, VariantId = variant.Id, Type = type, Quantity = quantity, UnitCost = unitCost,
            Reason = reason, UserId = userId, SaleId = saleId, PurchaseId = purchaseId, ReturnId = returnId, CreatedAt = now,
        };
        db.StockMovements.Add(movement);
        return movement;
    }
}
