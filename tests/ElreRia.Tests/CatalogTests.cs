/*
 * Exercises the catalogue services end to end, each test on a fresh TestApp with services resolved
 * through app.Get. Results are checked both through the services' own reads and directly in the
 * database, through MovementsAsync for stock movements. The tests cover variant matrices with
 * SKUs, barcodes and opening stock, edit rules and price permissions, search, deletion, label
 * expansion, CSV and XLSX import, category trees and reference data. Steps inside a test depend on
 * one another: later asserts rely on barcodes and movements created earlier and on whichever user
 * was switched in last.
 */
using ClosedXML.Excel;
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace ElreRia.Tests;

public class CatalogTests
{
    /// <summary>
    /// Opens its own context, disposed after the read, and reads without tracking. Ordering by Id
    /// gives a stable sequence, so callers can compare movements by position and take Last() as the
    /// newest.
    /// </summary>
    private static async Task<List<StockMovement>> MovementsAsync(TestApp app)
    {
        await using var db = await app.DbAsync();
        return await db.StockMovements.AsNoTracking().OrderBy(m => m.Id).ToListAsync();
    }

    /// <summary>
    /// Validates the EAN-13 checksum: digits at even indexes weigh 1 and at odd indexes 3, and the
    /// weighted sum, check digit included, must be a multiple of 10. Null, any length but 13, or
    /// any non-ASCII-digit fails. Example: 2000000000015 gives 2 + 1×3 + 5 = 10, so it passes.
    /// </summary>
    private static bool IsEan13(string? code) => code is { Length: 13 } && code.All(char.IsAsciiDigit)
        && code.Select((ch, i) => (ch - '0') * (i % 2 == 0 ? 1 : 3)).Sum() % 10 == 0;

    [Fact]
    public async Task ArticleWithSizeColourMatrixGetsSkusBarcodesStockAndEditGuardsPrices()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var catalog = app.Get<CatalogService>();
        var black = await catalog.SaveColorAsync(null, "Noir", "#000000");
        var white = await catalog.SaveColorAsync(null, "Blanc", "#FFFFFF");
        var brand = await catalog.SaveBrandAsync(null, "Zara Home");
        // Relies on a size grid named Vêtements with S, M and L existing before anything is saved
        // here; First throws if it is missing.
        var grid = (await catalog.ListSizeGridsAsync()).First(g => g.Name == "Vêtements");
        int S = grid.Sizes.First(s => s.Label == "S").Id, M = grid.Sizes.First(s => s.Label == "M").Id, L = grid.Sizes.First(s => s.Label == "L").Id;

        // All four S/M × black/white cells. Two carry opening stock (3 and 2), and M/white
        // overrides the product sale price of 2500 with 2700.
        var input = new ProductInput
        {
            Name = "Chemise lin", Reference = "CH-01", BrandId = brand.Id, PurchasePrice = 1000, SalePrice = 2500, MinStock = 1,
            SizeGridId = grid.Id,
            Variants = [new(S, black.Id, InitialQuantity: 3), new(S, white.Id), new(M, black.Id, InitialQuantity: 2), new(M, white.Id, SalePrice: 2700)],
        };
        var p = await catalog.CreateProductAsync(input);
        Assert.Equal(4, p.Variants.Count);
        // The SKU joins the product id padded to five digits, the size label and the colour name
        // in upper case; for example, product id 7 would give 00007-S-NOIR.
        Assert.Equal($"{p.Id:D5}-S-NOIR", p.Variants.First(v => v.SizeId == S && v.ColorId == black.Id).Sku);
        // Each generated barcode must pass the EAN-13 check and start with 2. The failing code is
        // passed as the assertion message.
        Assert.All(p.Variants, v => Assert.True(IsEan13(v.Barcode) && v.Barcode!.StartsWith('2'), v.Barcode));
        Assert.Equal(4, p.Variants.Select(v => v.Barcode).Distinct().Count());
        var opening = await MovementsAsync(app);
        // Only variants given an initial quantity produce a movement, in variant order: 3, then 2.
        // The two variants without stock record nothing.
        Assert.Equal([3m, 2m], opening.Select(m => m.Quantity));
        Assert.All(opening, m => Assert.Equal(StockMovementType.OpeningStock, m.Type));
        await Assert.ThrowsAsync<BusinessException>(() => catalog.CreateProductAsync(input)); // same name, same brand
        // a second article draws the next barcodes, none taken twice
        var other = await app.ProductAsync("Jean", 800, 1800, 0, "S");
        // A later article must not receive any of the four barcodes already handed out.
        Assert.DoesNotContain(other.Variants[0].Barcode, p.Variants.Select(v => v.Barcode));

        // edit: add L / Noir with opening stock, drop S / Blanc (kept, retired)
        var edit = new ProductInput
        {
            Name = "Chemise lin", Reference = "CH-01", BrandId = brand.Id, PurchasePrice = 1000, SalePrice = 2500, MinStock = 1,
            SizeGridId = grid.Id,
            Variants = [new(S, black.Id), new(M, black.Id), new(M, white.Id, SalePrice: 2700), new(L, black.Id, InitialQuantity: 4)],
        };
        // The edit list leaves out S/white. That variant is kept but set inactive, so the article
        // ends with five variants: the four listed plus the retired one.
        await catalog.UpdateProductAsync(p.Id, edit);
        var saved = (await catalog.GetProductAsync(p.Id))!;
        Assert.Equal(5, saved.Variants.Count);
        Assert.False(saved.Variants.Single(v => v.SizeId == S && v.ColorId == white.Id).IsActive);
        var added = saved.Variants.Single(v => v.SizeId == L);
        // The new L/black variant gets its 4 pieces through an opening-stock movement, which is
        // why the newest movement is of that type.
        Assert.Equal(4, added.Quantity);
        Assert.Equal(3, saved.Variants.Single(v => v.SizeId == S && v.ColorId == black.Id).Quantity); // InitialQuantity ignored on edit
        Assert.Equal(StockMovementType.OpeningStock, (await MovementsAsync(app)).Last().Type);

        // an employee who manages the catalogue may rename but not reprice
        await app.EmployeeAsync(Permission.ManageCatalog | Permission.ViewCatalog);
        // Refused: this input differs from the saved article in its product sale price (2300
        // instead of 2500).
        await Assert.ThrowsAsync<PermissionDeniedException>(() => catalog.UpdateProductAsync(p.Id,
            new ProductInput { Name = "Chemise lin", BrandId = brand.Id, PurchasePrice = 1000, SalePrice = 2300, SizeGridId = grid.Id, Variants = edit.Variants }));
        // Also refused: only the M/white variant price changes, from 2700 to 2000, while the
        // product-level prices match.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => catalog.UpdateProductAsync(p.Id,
            new ProductInput { Name = "Chemise lin", BrandId = brand.Id, PurchasePrice = 1000, SalePrice = 2500, MinStock = 1, SizeGridId = grid.Id,
                Variants = [.. edit.Variants.Select(v => v.SizeId == M && v.ColorId == white.Id ? v with { SalePrice = 2000 } : v)] }));
        // The rename goes through with every price equal to the saved ones, and M/white keeps its
        // 2700 override.
        await catalog.UpdateProductAsync(p.Id, new ProductInput
        {
            Name = "Chemise en lin", Reference = "CH-01", BrandId = brand.Id, PurchasePrice = 1000, SalePrice = 2500, MinStock = 1,
            SizeGridId = grid.Id, Variants = edit.Variants,
        });
        Assert.Equal(2700, (await catalog.GetProductAsync(p.Id))!.Variants.Single(v => v.SizeId == M && v.ColorId == white.Id).Price);

        // search by name, reference, brand and barcode; deactivated articles drop out
        Assert.Equal(["Chemise en lin"], (await catalog.SearchProductsAsync("en lin")).Select(x => x.Name));
        Assert.Single(await catalog.SearchProductsAsync("zara"));
        Assert.Single(await catalog.SearchProductsAsync("ch-01"));
        // A full barcode finds the article that owns that variant.
        Assert.Equal(other.Id, (await catalog.SearchProductsAsync(other.Variants[0].Barcode)).Single().Id);
        // With no query, every active article is listed: the shirt and the jeans.
        Assert.Equal(2, (await catalog.SearchProductsAsync()).Count);
        // A deactivated article drops out of the default search but is still returned when
        // includeInactive is set.
        await catalog.SetProductActiveAsync(p.Id, false);
        Assert.Equal(["Jean"], (await catalog.SearchProductsAsync()).Select(x => x.Name));
        Assert.Equal(2, (await catalog.SearchProductsAsync(includeInactive: true)).Count);
    }

    /// <summary>
    /// Deletion is allowed only for an article with no sale behind it. The unused one disappears
    /// and none of its movements remain. The sold one is refused for the owner and denied to an
    /// employee.
    /// </summary>
    [Fact]
    public async Task OwnerDeletesAnUnusedArticleButNotOneThatWasSold()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var admin = app.Get<AdminService>();
        var unused = await app.ProductAsync("Pull", 900, 2000, 5, "S", "M");
        var sold = await app.ProductAsync("Robe", 1500, 3500, 5, "M");
        // A sale needs an open till, opened here with a zero float.
        await app.Get<CashService>().OpenAsync(0);
        await app.SellAsync(null, new SaleRequestLine(sold.Variants[0].Id, 1, 0));

        await admin.DeleteProductAsync(unused.Id);
        var catalog = app.Get<CatalogService>();
        Assert.Null(await catalog.GetProductAsync(unused.Id));
        // Every movement left belongs to the sold variant, so nothing of the deleted article
        // remains among the stock movements.
        Assert.All(await MovementsAsync(app), m => Assert.Equal(sold.Variants[0].Id, m.VariantId));
        await Assert.ThrowsAsync<BusinessException>(() => admin.DeleteProductAsync(sold.Id));
        Assert.NotNull(await catalog.GetProductAsync(sold.Id));
        await app.EmployeeAsync(Permission.All);
        // Even an employee holding Permission.All is denied here.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => admin.DeleteProductAsync(sold.Id));
    }

    /// <summary>
    /// Each requested variant expands into as many labels as its copy count, in request order, and
    /// zero-count entries are skipped. A request with no copies at all is refused. The total is
    /// capped: 2000 labels pass and 2001 are refused.
    /// </summary>
    [Fact]
    public async Task LabelsExpandCopiesPerVariantWithinLimits()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var p = await app.ProductAsync("Veste", 3000, 6500, 1, "S", "M", "L");
        var labels = app.Get<LabelService>();
        var variants = await labels.VariantsAsync(p.Id);
        // Variants come back in size order, each labelled by its size.
        Assert.Equal(["S", "M", "L"], variants.Select(v => v.Label));

        var built = await labels.BuildAsync([(variants[0], 2), (variants[2], 1), (variants[1], 0)]);
        Assert.Equal(3, built.Count);
        // Every label carries the article name, its sale price and the currency DA.
        Assert.All(built, l => Assert.Equal(("Veste", 6500m, "DA"), (l.Article, l.Price, l.Currency)));
        Assert.Equal([variants[0].Barcode, variants[0].Barcode, variants[2].Barcode], built.Select(l => l.Barcode));
        await Assert.ThrowsAsync<BusinessException>(() => labels.BuildAsync([(variants[0], 0)]));
        await Assert.ThrowsAsync<BusinessException>(() => labels.BuildAsync([(variants[0], 1000), (variants[1], 1001)]));
        Assert.Equal(2000, (await labels.BuildAsync([(variants[0], 1000), (variants[1], 1000)])).Count);
    }

    [Fact]
    public async Task ImportPreviewsCsvAndXlsxAlikeAndCommitsTheReadyRows()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var known = (await app.ProductAsync("Existant", 100, 200, 0, "M")).Variants[0].Barcode!;
        // A header row, then five rows. Two good rows describe one article in M and L. One has a
        // non-numeric purchase price, one reuses an existing barcode, and one has the unknown size
        // ZZZ. Prices use comma decimals, with a space or a dot as the thousands separator.
        string[][] table =
        [
            ["Nom", "Taille", "Couleur", "Code-barres", "Catégorie", "Marque", "Prix achat", "Prix vente", "Quantité"],
            ["T-shirt col V", "M", "Rouge", "", "Hauts", "Basic", "500", "1 200,50", "4"],
            ["T-shirt col V", "L", "Rouge", "", "Hauts", "Basic", "500", "1.300,00", "2"],
            ["Short", "M", "", "", "", "", "abc", "900", "1"],
            ["Polo", "S", "", known, "", "", "400", "900", "1"],
            ["Bermuda", "ZZZ", "", "", "", "", "400", "900", "1"],
        ];
        var csv = Path.Combine(app.Dir, "articles.csv");
        // The CSV uses semicolons, so the comma decimals survive as part of a field.
        await File.WriteAllLinesAsync(csv, table.Select(r => string.Join(';', r)));
        var xlsx = Path.Combine(app.Dir, "articles.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Articles");
            for (var r = 0; r < table.Length; r++)
                for (var c = 0; c < table[r].Length; c++)
                    if (table[r][c].Length > 0) // blank cells left unwritten, numbers as numbers
                        ws.Cell(r + 1, c + 1).Value = double.TryParse(table[r][c], out var n) ? n : table[r][c];
            wb.SaveAs(xlsx);
        }

        var import = app.Get<ImportService>();
        var rows = await import.PreviewAsync(csv);
        // Expected statuses in row order: the two good rows are Ok, the bad price is Error, the
        // known barcode is Duplicate, and the unknown size is Error.
        ImportRowStatus[] expected = [ImportRowStatus.Ok, ImportRowStatus.Ok, ImportRowStatus.Error, ImportRowStatus.Duplicate, ImportRowStatus.Error];
        Assert.Equal(expected, rows.Select(r => r.Status));
        // "1 200,50" reads as 1200.50: the space is taken as a thousands separator and the comma
        // as the decimal mark.
        Assert.Equal(1200.50m, rows[0].SalePrice);
        // Error messages name the offending value: the bad price here and the unknown size on the
        // last row.
        Assert.Contains("abc", rows[2].Message);
        Assert.Contains("ZZZ", rows[4].Message);
        var fromXlsx = await import.PreviewAsync(xlsx);
        Assert.Equal(expected, fromXlsx.Select(r => r.Status));
        // Both sources must give the same parsed name, size, sale price and quantity, not just the
        // same statuses.
        Assert.Equal(rows.Select(r => (r.Name, r.Size, r.SalePrice, r.Quantity)), fromXlsx.Select(r => (r.Name, r.Size, r.SalePrice, r.Quantity)));

        // Committing all five previewed rows creates one article. The two Ok rows share a name and
        // become its two variants; the Error and Duplicate rows are left out.
        Assert.Equal(1, await import.CommitAsync(rows));
        var p = (await app.Get<CatalogService>().SearchProductsAsync("col V")).Single();
        // The category and the brand are named from the imported cells, and the article sale price
        // comes from its first row.
        Assert.Equal(("Hauts", "Basic", 1200.50m), (p.Category!.Name, p.Brand!.Name, p.SalePrice));
        // Variant labels read size / colour. The L row keeps its own price of 1300, parsed from
        // "1.300,00", where the dot is a thousands separator.
        Assert.Equal([("M / Rouge", 4m, 1200.50m), ("L / Rouge", 2m, 1300m)],
            p.Variants.OrderBy(v => v.Id).Select(v => (v.Label, v.Quantity, v.Price)));
        Assert.All(p.Variants, v => Assert.True(IsEan13(v.Barcode)));
        // Each imported quantity is recorded as an opening-stock movement with reason Importation.
        Assert.Equal(2, (await MovementsAsync(app)).Count(m => m.Type == StockMovementType.OpeningStock && m.Reason == "Importation"));
        // a second preview sees the article as already there
        Assert.Equal(ImportRowStatus.Duplicate, (await import.PreviewAsync(csv))[0].Status);
    }

    [Fact]
    public async Task CategoriesNestMoveAndDeactivate()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var catalog = app.Get<CatalogService>();
        // A null id creates a new category; here the parent is null, so it is a root category.
        var men = await catalog.SaveCategoryAsync(null, "Homme", null, null, "👔", "#112233", true);
        var women = await catalog.SaveCategoryAsync(null, "Femme", null, null, null, null, true);
        var shirts = await catalog.SaveCategoryAsync(null, "Chemises", "Manches longues", men.Id, null, null, true);
        var tees = await catalog.SaveCategoryAsync(null, "T-shirts", null, men.Id, null, null, true);
        // Siblings get SortOrder in creation order starting at 0.
        Assert.Equal((men.Id, 0, 1), (shirts.ParentId, shirts.SortOrder, tees.SortOrder));
        // A name already used under the same parent is refused.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveCategoryAsync(null, "Chemises", null, men.Id, null, null, true));
        await catalog.SaveCategoryAsync(null, "Chemises", null, women.Id, null, null, true); // same name under another parent
        // A category cannot be saved as its own parent.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveCategoryAsync(men.Id, "Homme", null, men.Id, null, null, true));

        Assert.Equal(["Homme", "Femme"], (await catalog.ListCategoriesAsync()).Where(c => c.ParentId == null).Select(c => c.Name));
        // -1 moves a category one place up among its siblings. At the top, a further move is
        // accepted and changes nothing.
        await catalog.MoveCategoryAsync(women.Id, -1);
        await catalog.MoveCategoryAsync(women.Id, -1); // already first
        Assert.Equal(["Femme", "Homme"], (await catalog.ListCategoriesAsync()).Where(c => c.ParentId == null).Select(c => c.Name));
        // +1 reorders only within the parent: the shirts category moves below T-shirts under the
        // men's category.
        await catalog.MoveCategoryAsync(shirts.Id, +1);
        Assert.Equal(["T-shirts", "Chemises"], (await catalog.ListCategoriesAsync()).Where(c => c.ParentId == men.Id).Select(c => c.Name));

        // Deactivation hides the category from the default list; includeInactive brings it back
        // with IsActive false.
        await catalog.SetCategoryActiveAsync(tees.Id, false);
        Assert.DoesNotContain(await catalog.ListCategoriesAsync(), c => c.Id == tees.Id);
        Assert.Contains(await catalog.ListCategoriesAsync(includeInactive: true), c => c.Id == tees.Id && !c.IsActive);
        // Saving an existing root category with a null parent renames it and leaves it at the
        // root.
        await catalog.SaveCategoryAsync(men.Id, "Hommes", "Rayon homme", null, "👔", "#112233", true);
        Assert.Equal("Hommes", (await catalog.ListCategoriesAsync()).Single(c => c.Id == men.Id).Name);
    }

    [Fact]
    public async Task ReferencesKeepTheirRules()
    {
        await using var app = await TestApp.StartAsync();
        await app.OwnerAsync();
        var catalog = app.Get<CatalogService>();
        // A custom grid with three waist sizes. The label-to-id map is kept to check that ids
        // survive the re-save below.
        var grid = await catalog.SaveSizeGridAsync(null, "Jeans", SizeGridKind.Custom, ["W28", "W30", "W32"]);
        var ids = grid.Sizes.ToDictionary(s => s.Label, s => s.Id);
        // Labels differing only in case count as duplicates inside one grid.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveSizeGridAsync(null, "Autre", SizeGridKind.Custom, ["A", "a"]));
        // Grid names are unique.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveSizeGridAsync(null, "Jeans", SizeGridKind.Custom, ["A"]));

        // The re-save matches sizes by label without regard to case: w30 keeps W30's id and W28
        // keeps its own. The list takes the new spelling and order, W32 is dropped and W34 is
        // added.
        grid = await catalog.SaveSizeGridAsync(grid.Id, "Jeans", SizeGridKind.Custom, ["w30", "W28", "W34"]);
        var saved = (await catalog.ListSizeGridsAsync()).Single(g => g.Id == grid.Id);
        Assert.Equal(["w30", "W28", "W34"], saved.Sizes.Select(s => s.Label));
        Assert.Equal(ids["W30"], saved.Sizes[0].Id);
        Assert.Equal(ids["W28"], saved.Sizes[1].Id);

        // A variant on W34 puts that size in use.
        await catalog.CreateProductAsync(new ProductInput
            { Name = "Slim", SalePrice = 100, SizeGridId = grid.Id, Variants = [new(saved.Sizes[2].Id, null)] });
        // Removing a size in use is refused. The message names the size, and the grid keeps all
        // three sizes.
        var used = await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveSizeGridAsync(grid.Id, "Jeans", SizeGridKind.Custom, ["w30", "W28"]));
        Assert.Contains("W34", used.Message);
        Assert.Equal(3, (await catalog.ListSizeGridsAsync()).Single(g => g.Id == grid.Id).Sizes.Count);

        // The hex value is trimmed and upper-cased. It must be # followed by six hex digits, and
        // each of the three bad values breaks one of these.
        Assert.Equal("#A1B2C3", (await catalog.SaveColorAsync(null, "Ciel", " #a1b2c3 ")).Hex);
        foreach (var bad in new[] { "A1B2C3", "#A1B2C", "#GGGGGG" })
            await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveColorAsync(null, "Mauvaise", bad));
        // Colour names are unique even when the hex differs.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveColorAsync(null, "Ciel", "#000000"));

        var brand = await catalog.SaveBrandAsync(null, "Levi's");
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveBrandAsync(null, "Levi's"));
        // A deactivated brand drops out of the default list, which leaves it empty here.
        await catalog.SaveBrandAsync(brand.Id, "Levi's", isActive: false);
        Assert.Empty(await catalog.ListBrandsAsync());

        // The start date loses its time of day; an end date before the start is refused; both
        // dates may be null.
        var col = await catalog.SaveCollectionAsync(null, "Été 2026", new DateTime(2026, 5, 1, 14, 30, 0), new DateTime(2026, 8, 31));
        Assert.Equal((new DateTime(2026, 5, 1), new DateTime(2026, 8, 31)), (col.StartDate, col.EndDate));
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveCollectionAsync(null, "Hiver", new DateTime(2026, 12, 1), new DateTime(2026, 11, 1)));
        await catalog.SaveCollectionAsync(null, "Permanente", null, null);
        Assert.Equal(["Été 2026", "Permanente"], (await catalog.ListCollectionsAsync()).Select(c => c.Name));
    }
}
