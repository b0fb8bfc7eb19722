using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;

namespace ElreRia.Infrastructure;

public sealed partial class DatabaseInitializer
{
    /// <summary>What the first start needs; each table is seeded only while it is empty.</summary>
    private static async Task SeedAsync(ElreRiaDbContext db)
    {
        if (!await db.Roles.AnyAsync())
            db.Roles.AddRange(
                new Role { Name = "Propriétaire", Permissions = Permission.All, IsSystem = true },
                new Role { Name = "Vendeur", IsSystem = true, Permissions = Permission.Sales | Permission.ApplyDiscount
                    | Permission.ViewCatalog | Permission.ViewCustomers | Permission.SalesHistory | Permission.Returns },
                new Role { Name = "Gérant", Permissions = Permission.All & ~Permission.Settings, IsSystem = true });
        if (!await db.PaymentMethods.AnyAsync())
            db.PaymentMethods.AddRange(
                new PaymentMethod { Name = "Espèces", Kind = PaymentKind.Cash, SortOrder = 0 },
                new PaymentMethod { Name = "Carte", Kind = PaymentKind.Card, SortOrder = 1 },
                new PaymentMethod { Name = "Autre", Kind = PaymentKind.Other, SortOrder = 2 });
        if (!await db.SizeGrids.AnyAsync())
        {
            var grids = new (string Name, SizeGridKind Kind, string[] Labels)[]
            {
                ("Vêtements", SizeGridKind.Clothing, ["XS", "S", "M", "L", "XL", "XXL", "3XL"]),
                ("Chaussures", SizeGridKind.Shoes, R(35, 46)),
                ("Enfant", SizeGridKind.Kids, R(2, 16, 2)),
                ("Costumes", SizeGridKind.Suits, R(44, 60, 2)),
                ("Taille unique", SizeGridKind.OneSize, ["TU"]),
            };
            for (var i = 0; i < grids.Length; i++)
                db.SizeGrids.Add(new SizeGrid
                {
                    Name = grids[i].Name, Kind = grids[i].Kind, SortOrder = i,
                    Sizes = grids[i].Labels.Select((l, j) => new Size { Label = l, SortOrder = j }).ToList(),
                });
        }
        await db.SaveChangesAsync();
    }
}
