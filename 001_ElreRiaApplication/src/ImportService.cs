/*
 * Imports catalog articles from an .xlsx or CSV sheet in two stages. PreviewAsync reads the file
 * into rows of strings and maps header cells to field keys. It then checks each data row against
 * the database and against earlier rows, marking errors and duplicates without writing anything.
 * CommitAsync takes those rows back and keeps the ones whose status is Ok. It groups them by name
 * into one product each, then creates any missing categories, brands and colors, the product, its
 * variants and opening stock inside one transaction. The static helpers turn file text into the
 * string table and the decimal values that the preview relies on.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace ElreRia.Application;

public sealed class ImportService : ServiceBase
{
    /// <summary>
    /// Label used when a row has no size, both in the duplicate key and when picking the grid and
    /// size at commit, so a size-less article needs a grid holding a size with this label.
    /// </summary>
    private const string UniqueSize = "TU";

    public ImportService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : base(factory, session, clock) { }

    /// <summary>
    /// Lit le fichier (Excel .xlsx ou CSV) et renvoie tous les articles
    /// avec leur statut. Ne modifie rien.
    /// </summary>
    public async Task<List<ImportRow>> PreviewAsync(string path)
    {
        Session.Require(Permission.ManageCatalog);
        // Any extension other than .xlsx is read as delimited text.
        var table = Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            ? ReadXlsx(path)
            : ReadCsv(path);
        // Row 0 is the header, so fewer than two rows means there is no data; an empty sheet
        // yields zero rows.
        if (table.Count < 2)
            throw new BusinessException("Le fichier ne contient aucune ligne de données.");

        // Only the name column is required; an unmapped column gives null text and zero numbers.
        var map = MapHeaders(table[0]);
        if (!map.ContainsKey("name"))
            throw new BusinessException("Colonne « Nom » introuvable dans l'en-tête.");

        await using var db = await DbAsync();
        // Barcodes are compared ordinally, so case matters, whereas names and sizes below ignore
        // case.
        var existingCodes = (await db.ProductVariants.Select(v => v.Barcode).ToListAsync()).ToHashSet()!;
        var existingNames = (await db.Products.Select(p => p.Name).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sizeLabels = (await db.Sizes.Select(x => x.Label).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A barcode enters seenCodes the first time an error-free row reaches the barcode check,
        // even if that row is then marked duplicate by name or key.
        var seenCodes = new HashSet<string>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<ImportRow>();

        for (var i = 1; i < table.Count; i++)
        {
            var cells = table[i];
            // Fully blank rows produce no result but still advance i, so later Line values keep
            // matching the sheet.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var errors = new List<string>();
            // Returns trimmed text, or null when the column is unmapped, the row is shorter than
            // the header, or the cell is blank.
            string? Cell(string key) => map.TryGetValue(key, out var idx)
                && idx < cells.Count && !string.IsNullOrWhiteSpace(cells[idx])
                ? cells[idx].Trim() : null;
            // Blank gives 0 with no error; unparsable or negative text gives 0 and an error, e.g.
            // "-5" parses to -5, fails v >= 0, and the row ends in Error.
            decimal Dec(string key)
            {
                var txt = Cell(key);
                if (txt is null) return 0;
                if (TryParseDecimal(txt, out var v) && v >= 0) return v;
                errors.Add($"valeur invalide « {txt} »");
                return 0;
            }

            var r = new ImportRow
            {
                Line = i + 1,
                Name = Cell("name") ?? "",
                Size = Cell("size"),
                Color = Cell("color"),
                Barcode = Cell("barcode"),
                Reference = Cell("reference"),
                Category = Cell("category"),
                Brand = Cell("brand"),
                PurchasePrice = Dec("purchase"),
                SalePrice = Dec("sale"),
                Quantity = Dec("qty"),
                MinStock = Dec("min"),
            };

            if (r.Name.Length == 0) errors.Add("nom manquant");
            // Only quantity must be whole: "2.5" differs from its truncation 2 and is rejected,
            // while prices may have decimals.
            if (r.Quantity != decimal.Truncate(r.Quantity)) errors.Add("quantité non entière");
            // This only checks that the label exists in some grid; CommitAsync also needs a single
            // grid holding every size of the article.
            if (r.Size is not null && !sizeLabels.Contains(r.Size))
                errors.Add($"taille « {r.Size} » absente des grilles");

            // For example, name Robe, size M and no color give "Robe|M|"; seenKeys ignores case.
            var key = $"{r.Name}|{r.Size ?? UniqueSize}|{r.Color}";
            // Checks run in this order and the first match wins, so a row with errors is never
            // counted as a duplicate.
            if (errors.Count > 0)
            {
                r.Status = ImportRowStatus.Error;
                r.Message = string.Join(", ", errors);
            }
            else if (r.Barcode is not null && (existingCodes.Contains(r.Barcode) || !seenCodes.Add(r.Barcode)))
            {
                r.Status = ImportRowStatus.Duplicate;
                r.Message = existingCodes.Contains(r.Barcode) ? "Code-barres déjà en base"
                    : "Code-barres en double dans le fichier";
            }
            else if (existingNames.Contains(r.Name))
            {
                r.Status = ImportRowStatus.Duplicate;
                r.Message = "Article déjà en base";
            }
            else if (!seenKeys.Add(key))
            {
                r.Status = ImportRowStatus.Duplicate;
                r.Message = "Taille et couleur en double dans le fichier";
            }
            else
            {
                // Status is left as ImportRow sets it; CommitAsync takes only rows whose status is
                // Ok.
                r.Message = "Prêt";
            }
            rows.Add(r);
        }
        return rows;
    }

    /// <summary>Importe les lignes « Ok » : catégories/marques/tailles/couleurs
    /// créées à la volée, articles, variantes et entrées de stock.
    /// Renvoie le nombre d'articles créés.</summary>
    public async Task<int> CommitAsync(IReadOnlyList<ImportRow> rows)
    {
        // The returned user's Id is stamped on stock movements and the audit entry.
        var user = Session.Require(Permission.ManageCatalog);
        var ok = rows.Where(r => r.Status == ImportRowStatus.Ok).ToList();
        if (ok.Count == 0) return 0;

        await using var db = await DbAsync();
        // The intermediate SaveChangesAsync calls stay inside this transaction; a
        // BusinessException thrown later leaves it uncommitted, and disposing it rolls everything
        // back.
        await using var tx = await db.Database.BeginTransactionAsync();

        // Only top-level categories are matched, so a name equal to a subcategory creates a new
        // top-level one.
        var categories = await db.Categories.Where(x => x.ParentId == null).ToListAsync();
        var brands = await db.Brands.ToListAsync();
        var colors = await db.Colors.ToListAsync();
        // Sorting by SortOrder makes the fallback grid choice the first fitting grid in that
        // order.
        var grids = await db.SizeGrids.Include(g => g.Sizes).OrderBy(g => g.SortOrder).ToListAsync();
        // Grouping ignores case, so "Robe" and "robe" become one product named after the first
        // row.
        var groups = ok.GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var group in groups)
        {
            // Reference, category, brand, prices and minimum stock of the product all come from
            // the group's first row.
            var first = group.First();

            // Rechecked against the database because the preview may be stale; this also sees
            // variants saved for earlier groups in this transaction.
            foreach (var r in group)
                if (r.Barcode is { } c && await db.ProductVariants.AnyAsync(v => v.Barcode == c))
                    throw new BusinessException($"Ligne {r.Line} : le code-barres {c} existe déjà.");

            Category? cat = null;
            if (first.Category is not null)
            {
                cat = categories.FirstOrDefault(x => x.Name.Equals(first.Category, StringComparison.OrdinalIgnoreCase));
                if (cat is null)
                {
                    // Added to the local list as well, so later groups with the same category
                    // reuse it instead of creating another.
                    cat = new Category { Name = first.Category, Icon = "📦", Color = "#3B82F6", SortOrder = categories.Count };
                    db.Categories.Add(cat);
                    categories.Add(cat);
                }
            }
            Brand? brand = null;
            if (first.Brand is not null)
            {
                brand = brands.FirstOrDefault(x => x.Name.Equals(first.Brand, StringComparison.OrdinalIgnoreCase));
                if (brand is null)
                {
                    brand = new Brand { Name = first.Brand };
                    db.Brands.Add(brand);
                    brands.Add(brand);
                }
            }

            var labels = group.Select(r => r.Size ?? UniqueSize).ToList();
            // The category's default grid wins if it holds every label; otherwise the first grid
            // holding them all is used. If sizes M and 42 exist only in different grids, the whole
            // import aborts.
            var grid = grids.FirstOrDefault(g => g.Id == cat?.DefaultSizeGridId && labels.All(l =>
                           g.Sizes.Any(x => x.Label.Equals(l, StringComparison.OrdinalIgnoreCase))))
                       ?? grids.FirstOrDefault(g => labels.All(l =>
                           g.Sizes.Any(x => x.Label.Equals(l, StringComparison.OrdinalIgnoreCase))))
                       ?? throw new BusinessException(
                           $"« {first.Name} » : aucune grille ne contient les tailles {string.Join(", ", labels.Distinct())}.");

            var product = new Product
            {
                Name = first.Name, Reference = first.Reference, Category = cat, Brand = brand,
                SizeGridId = grid.Id, PurchasePrice = first.PurchasePrice, SalePrice = first.SalePrice,
                MinStock = first.MinStock, CreatedAt = Now, UpdatedAt = Now,
            };
            db.Products.Add(product);
            await db.SaveChangesAsync();

            // Keyed by Id for AddVariantAsync, which receives the chosen grid's sizes.
            var sizesById = grid.Sizes.ToDictionary(x => x.Id);
            var added = new List<(ProductVariant Variant, decimal Qty)>();
            foreach (var r in group)
            {
                // First cannot fail here because the grid was chosen to contain every label of the
                // group.
                var size = grid.Sizes.First(x => x.Label.Equals(r.Size ?? UniqueSize, StringComparison.OrdinalIgnoreCase));
                Color? color = null;
                if (r.Color is not null)
                {
                    color = colors.FirstOrDefault(x => x.Name.Equals(r.Color, StringComparison.OrdinalIgnoreCase));
                    if (color is null)
                    {
                        // Saved at once so the new color receives its generated Id before
                        // color?.Id is read below.
                        color = new Color { Name = r.Color, SortOrder = colors.Count };
                        db.Colors.Add(color);
                        colors.Add(color);
                        await db.SaveChangesAsync();
                    }
                }
                // Per-variant price and minimum are set only when they differ from the first row,
                // e.g. product sale price 2500 and row 2800 give 2800, while 2500 gives null.
                var input = new VariantInput(size.Id, color?.Id, r.Barcode,
                    r.SalePrice != product.SalePrice ? r.SalePrice : null,
                    r.PurchasePrice != product.PurchasePrice ? r.PurchasePrice : null,
                    r.MinStock != product.MinStock ? r.MinStock : null, 0, true);
                // The color dictionary is rebuilt on each pass so it includes colors created in
                // this loop.
                var v = await CatalogService.AddVariantAsync(db, product, input,
                    sizesById, colors.ToDictionary(x => x.Id), Now);
                added.Add((v, r.Quantity));
            }
            // Variants are saved before stock is applied to them.
            await db.SaveChangesAsync();

            // Zero quantities create no stock movement; negatives cannot reach here because Dec
            // rejects them.
            foreach (var (variant, qty) in added.Where(x => x.Qty > 0))
                db.ApplyStock(variant, qty, StockMovementType.OpeningStock, user.Id, Now, "Importation");
        }

        db.Audit(user.Id, "Importation articles", $"{groups.Count} articles, {ok.Count} variantes", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // Returns the number of products created, not the number of variants.
        return groups.Count;
    }

    // ----- nombres dans tous les formats (xlsx, CSV fr/en) --------------

    public static bool TryParseDecimal(string text, out decimal value)
    {
        // Spaces and currency suffixes are removed first, e.g. "1 250,50 DA" becomes "1250,50" and
        // then "1250.50".
        var t = text.Replace(" ", "").Replace(" ", "")
            .Replace("DA", "", StringComparison.OrdinalIgnoreCase)
            .Replace("DZD", "", StringComparison.OrdinalIgnoreCase);
        // A lone comma is read as the decimal mark ("12,5" gives 12.5). When both marks appear,
        // the last one is the decimal mark and the other separates thousands ("1,250.50" and
        // "1.250,50" both give 1250.50).
        if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
        else if (t.Contains(',') && t.Contains('.'))
            t = t.LastIndexOf(',') > t.LastIndexOf('.') ? t.Replace(".", "").Replace(',', '.') : t.Replace(",", "");
        // After normalisation the decimal mark is '.', so a lone dot stays decimal: "12.500" gives
        // 12.5, not 12500.
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Aliases are matched exactly against the trimmed, lower-cased header, so accented and
    /// unaccented spellings are both listed.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["name"]      = ["nom", "article", "produit", "designation", "désignation", "libelle", "libellé", "name"],
        ["size"]      = ["taille", "pointure", "size"],
        ["color"]     = ["couleur", "coloris", "color"],
        ["barcode"]   = ["code-barres", "code barres", "codebarre", "code-barre", "barcode", "ean", "code"],
        ["reference"] = ["reference", "référence", "ref", "réf"],
        ["category"]  = ["categorie", "catégorie", "famille", "rayon", "category"],
        ["brand"]     = ["marque", "brand"],
        ["purchase"]  = ["prix achat", "prix d'achat", "achat", "cout", "coût", "pa"],
        ["sale"]      = ["prix vente", "prix de vente", "vente", "prix", "pv"],
        ["qty"]       = ["quantite", "quantité", "stock", "qte", "qté"],
        ["min"]       = ["stock min", "stock minimum", "minimum", "seuil"],
    };

    /// <summary>
    /// Each key keeps the first column that matches it, and the break stops a header from mapping
    /// to more than one key; "stock min" maps to min while "stock" alone maps to qty.
    /// </summary>
    private static Dictionary<string, int> MapHeaders(List<string> header)
    {
        var map = new Dictionary<string, int>();
        for (var i = 0; i < header.Count; i++)
        {
            var h = header[i].Trim().ToLowerInvariant();
            foreach (var (key, aliases) in Aliases)
                if (!map.ContainsKey(key) && aliases.Contains(h)) { map[key] = i; break; }
        }
        return map;
    }

    /// <summary>
    /// Only the first worksheet is read, as formatted display text that TryParseDecimal then
    /// handles; column indexes start at the first used column.
    /// </summary>
    private static List<List<string>> ReadXlsx(string path)
    {
        using var wb = new XLWorkbook(path);
        var used = wb.Worksheets.First().RangeUsed();
        if (used is null) return [];
        return used.Rows().Select(r => r.Cells()
            .Select(cell => cell.GetFormattedString()).ToList()).ToList();
    }

    public static List<List<string>> ReadCsv(string path)
    {
        // Only empty lines before the header are dropped; later ones stay as blank rows, which the
        // preview skips, so row numbers keep matching the file. A quoted field spanning several
        // lines is not supported; each physical line is parsed on its own.
        var lines = File.ReadAllLines(path, Encoding.UTF8).SkipWhile(l => l.Length == 0).ToList();
        if (lines.Count == 0) return [];
        // The separator is chosen from the header only and semicolon wins ties, so a header with
        // neither mark picks ';', which the tab check may replace.
        var sep = lines[0].Count(ch => ch == ';') >= lines[0].Count(ch => ch == ',') ? ';' : ',';
        if (lines[0].Contains('\t') && !lines[0].Contains(sep)) sep = '\t';
        return lines.Select(l => SplitCsv(l, sep)).ToList();
    }

    /// <summary>Découpe CSV : guillemets RFC 4180 (« "" » donne un guillemet).</summary>
    private static List<string> SplitCsv(string line, char sep)
    {
        // Quote characters toggle quoted mode and are not kept, a doubled quote inside quotes
        // yields one quote, and separators inside quotes stay in the cell: "a;b";"x ""y""" gives
        // a;b and x "y".
        var cells = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (ch == sep && !quoted) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last cell is always added, so an empty line gives one empty cell and a trailing
        // separator gives a trailing empty cell.
        cells.Add(sb.ToString());
        return cells;
    }
}
