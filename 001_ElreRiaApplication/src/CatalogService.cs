/*
 * Manages the shop catalogue: categories, size grids, colours, brands, collections, products with
 * their size and colour variants, suppliers and customers. Every public method opens its own
 * short-lived context through DbAsync, and read methods use AsNoTracking, so the entities they
 * return are detached. Every write method first demands a permission from Session, then validates
 * its input, loads or adds the entity, and saves. Most write methods also record an audit line.
 * Product creation and update run inside a transaction and call their helpers in a fixed order:
 * validation, duplicate name, sizes, colours, barcodes, then field copy and variant creation. A
 * new product is saved before its variants are built because their SKUs embed its identifier.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

/// <summary>Gestion du catalogue et de ses articles pour le propriétaire.</summary>
public sealed class CatalogService : ServiceBase
{
    /// <summary>
    /// Dependencies are handed to ServiceBase, whose Session, DbAsync and Now members the methods
    /// below rely on.
    /// </summary>
    public CatalogService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : base(factory, session, clock) { }

    /// <summary>
    /// Needs no permission. Inactive categories are filtered out unless asked for, and the result
    /// is sorted by SortOrder, then by Name for ties.
    /// </summary>
    public async Task<List<Category>> ListCategoriesAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        var q = db.Categories.AsNoTracking().AsQueryable();
        if (!includeInactive) q = q.Where(x => x.IsActive);
        return await q.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();
    }

    public async Task<Category> SaveCategoryAsync(int? id, string name, string? description, int? parentId,
        string? icon, string? color, bool isActive, int? defaultSizeGridId = null)
    {
        // The permission is checked before any database work, so a refused call never opens a
        // context.
        var user = Session.Require(Permission.ManageCatalog);
        await using var db = await DbAsync();
        name = Required(name, "Nom");
        // Applies only when editing, because a new category has a null id and never equals a
        // parent id.
        if (parentId.HasValue && parentId == id)
            throw new BusinessException("Une catégorie ne peut pas être son propre parent.");
        // Names are unique among siblings of the same parent, not globally. When editing, the
        // category's own row is excluded; for a new category the comparison is against 0.
        if (await db.Categories.AnyAsync(x => x.Name == name && x.ParentId == parentId && x.Id != (id ?? 0)))
            throw new BusinessException("Une catégorie porte déjà ce nom.");

        Category cat;
        if (id is null)
        {
            // The nullable cast makes MaxAsync return null on an empty sibling set, so the first
            // child gets 0. Siblings at 0, 1 and 4 give the new one 5.
            int max = await db.Categories.Where(x => x.ParentId == parentId)
                .Select(x => (int?)x.SortOrder).MaxAsync() ?? -1;
            cat = db.Categories.Add(new Category { SortOrder = max + 1 }).Entity;
        }
        else cat = await db.Categories.FirstAsync(x => x.Id == id);

        cat.Name = name;
        cat.Description = description?.Trim();
        cat.ParentId = parentId;
        cat.Icon = icon;
        cat.Color = color;
        cat.IsActive = isActive;
        cat.DefaultSizeGridId = defaultSizeGridId;
        // The audit wording depends on isActive, so saving an inactive category is logged as a
        // deactivation.
        db.Audit(user.Id, isActive ? "Catégorie enregistrée" : "Catégorie désactivée", name, Now);
        await db.SaveChangesAsync();
        return cat;
    }

    /// <summary>
    /// Only this category's flag changes; its children and the products filed under it are left as
    /// they are.
    /// </summary>
    public async Task SetCategoryActiveAsync(int id, bool active)
    {
        var user = Session.Require(Permission.ManageCatalog);
        await using var db = await DbAsync();
        var c = await db.Categories.FirstAsync(x => x.Id == id);
        c.IsActive = active;
        db.Audit(user.Id, active ? "Catégorie réactivée" : "Catégorie désactivée", c.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>Monte ou descend une catégorie dans sa liste. <paramref name="direction"/> : -1 monte, +1 descend.</summary>
    public async Task MoveCategoryAsync(int id, int direction)
    {
        Session.Require(Permission.ManageCatalog);
        await using var db = await DbAsync();
        // The category is loaded tracked, so the siblings query below returns this same instance
        // and IndexOf can find it.
        var cat = await db.Categories.FirstAsync(x => x.Id == id);
        // Siblings are read in the same order the list displays them, so moving by one position
        // matches what the user sees.
        var siblings = await db.Categories.Where(x => x.ParentId == cat.ParentId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();
        int i = siblings.IndexOf(cat);
        // Math.Sign limits any direction to one step. A direction of 0 gives j equal to i, and the
        // list is only renumbered.
        int j = i + Math.Sign(direction);
        // Moving the first item up or the last item down does nothing and saves nothing.
        if (j < 0 || j >= siblings.Count) return;
        (siblings[i], siblings[j]) = (siblings[j], siblings[i]);
        // Renumbering 0..n-1 removes gaps and ties. For orders 0, 0, 3 with the third moved up,
        // the result is [a, c, b] stored as 0, 1, 2.
        for (int k = 0; k < siblings.Count; k++) siblings[k].SortOrder = k;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Each grid comes with its sizes ordered by SortOrder. The includeInactive test is part of the
    /// query, so inactive grids are filtered in the database.
    /// </summary>
    public async Task<List<SizeGrid>> ListSizeGridsAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        return await db.SizeGrids.AsNoTracking().Include(g => g.Sizes.OrderBy(x => x.SortOrder))
            .Where(g => includeInactive || g.IsActive)
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToListAsync();
    }

    public async Task<SizeGrid> SaveSizeGridAsync(int? id, string name, SizeGridKind kind,
        IReadOnlyList<string> labels, bool isActive = true)
    {
        var user = Session.Require(Permission.ManageCatalog);
        name = Required(name, "Nom de la grille");
        // Labels are trimmed and blanks dropped before any check, so an input of only spaces
        // counts as empty.
        var wanted = labels.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (wanted.Count == 0) throw new BusinessException("Ajoutez au moins une taille à la grille.");
        // Duplicates are compared ignoring case, so "M" and "m" in the same grid are rejected.
        var dup = wanted.GroupBy(l => l, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) throw new BusinessException($"La taille « {dup.Key} » est en double.");

        await using var db = await DbAsync();
        // Grid names are unique across all grids, with the grid's own row excluded when editing.
        if (await db.SizeGrids.AnyAsync(g => g.Name == name && g.Id != (id ?? 0)))
            throw new BusinessException("Une grille porte déjà ce nom.");

        SizeGrid grid;
        if (id is null)
        {
            // New grids go after the highest existing SortOrder, or 0 when there are none.
            int max = await db.SizeGrids.Select(g => (int?)g.SortOrder).MaxAsync() ?? -1;
            grid = db.SizeGrids.Add(new SizeGrid { SortOrder = max + 1 }).Entity;
        }
        else
        {
            // Sizes are loaded with the grid so that the removal and reuse steps below work on its
            // current sizes.
            grid = await db.SizeGrids.Include(g => g.Sizes).FirstOrDefaultAsync(g => g.Id == id)
                   ?? throw new BusinessException("Grille introuvable.");
        }

        // retire les tailles écartées (uniquement si aucun article ne les utilise)
        foreach (var removed in grid.Sizes.Where(x => !wanted.Contains(x.Label, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            // A label is dropped only if no variant points to it. Throwing here leaves nothing
            // saved, because SaveChanges has not run and the context is discarded.
            bool used = await db.ProductVariants.AnyAsync(v => v.SizeId == removed.Id);
            if (used) throw new BusinessException($"La taille « {removed.Label} » est utilisée par des articles : elle ne peut pas être retirée.");
            // Removing from both the navigation and the set deletes the size row instead of only
            // detaching it from the grid.
            grid.Sizes.Remove(removed);
            db.Sizes.Remove(removed);
        }
        // libellés rangés dans l'ordre saisi, en réutilisant les tailles déjà présentes
        for (int i = 0; i < wanted.Count; i++)
        {
            // An existing size is reused when its label matches ignoring case, which keeps its Id
            // and any variants linked to it.
            var s = grid.Sizes.FirstOrDefault(x => x.Label.Equals(wanted[i], StringComparison.OrdinalIgnoreCase));
            if (s is null) grid.Sizes.Add(s = new Size());
            // The label takes the typed casing and SortOrder takes the input position. Existing S,
            // M, L with input "L, XL, s" gives L at 0, a new XL at 1, "s" at 2, and removes M if
            // it is unused.
            s.Label = wanted[i];
            s.SortOrder = i;
        }
        grid.Name = name;
        grid.Kind = kind;
        grid.IsActive = isActive;
        db.Audit(user.Id, "Grille de tailles enregistrée", $"{name} : {string.Join(", ", wanted)}", Now);
        await db.SaveChangesAsync();
        return grid;
    }

    public async Task<List<Color>> ListColorsAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        return await db.Colors.AsNoTracking().Where(x => includeInactive || x.IsActive)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();
    }

    public async Task<Color> SaveColorAsync(int? id, string name, string hex, bool isActive = true)
    {
        var user = Session.Require(Permission.ManageCatalog);
        name = Required(name, "Nom de la couleur");
        // The value is normalised before the check, so " #a1b2c3" becomes "#A1B2C3".
        hex = hex.Trim().ToUpperInvariant();
        // Requires exactly a hash followed by six hexadecimal digits. Shorthand such as "#FFF" is
        // refused.
        if (hex.Length != 7 || hex[0] != '#' || !hex[1..].All(char.IsAsciiHexDigit))
            throw new BusinessException("Couleur de pastille invalide (format #RRGGBB).");
        await using var db = await DbAsync();
        // Colour names are unique across all colours; the row being edited is excluded.
        if (await db.Colors.AnyAsync(x => x.Name == name && x.Id != (id ?? 0)))
            throw new BusinessException("Cette couleur existe déjà.");
        Color color;
        if (id is null)
        {
            // New colours are appended after the highest SortOrder, starting at 0 on an empty
            // table.
            int max = await db.Colors.Select(x => (int?)x.SortOrder).MaxAsync() ?? -1;
            color = db.Colors.Add(new Color { SortOrder = max + 1 }).Entity;
        }
        else color = await db.Colors.FirstAsync(x => x.Id == id);
        color.Name = name; color.Hex = hex; color.IsActive = isActive;
        db.Audit(user.Id, "Couleur enregistrée", name, Now);
        await db.SaveChangesAsync();
        return color;
    }

    public async Task<List<Brand>> ListBrandsAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        // Brands carry no SortOrder and are listed alphabetically.
        return await db.Brands.AsNoTracking().Where(x => includeInactive || x.IsActive).OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<Brand> SaveBrandAsync(int? id, string name, bool isActive = true)
    {
        var user = Session.Require(Permission.ManageCatalog);
        name = Required(name, "Nom de la marque");
        await using var db = await DbAsync();
        // Brand names are unique; the row being edited is excluded.
        if (await db.Brands.AnyAsync(x => x.Name == name && x.Id != (id ?? 0)))
            throw new BusinessException("Cette marque existe déjà.");
        Brand brand;
        if (id is null) brand = db.Brands.Add(new Brand()).Entity;
        else brand = await db.Brands.FirstAsync(x => x.Id == id);
        brand.Name = name; brand.IsActive = isActive;
        db.Audit(user.Id, "Marque enregistrée", name, Now);
        await db.SaveChangesAsync();
        return brand;
    }

    public async Task<List<Collection>> ListCollectionsAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        // Collections are listed with the latest start date first, then by name.
        return await db.Collections.AsNoTracking().Where(x => includeInactive || x.IsActive)
            .OrderByDescending(x => x.StartDate).ThenBy(x => x.Name).ToListAsync();
    }

    public async Task<Collection> SaveCollectionAsync(int? id, string name, DateTime? start, DateTime? end, bool isActive = true)
    {
        var user = Session.Require(Permission.ManageCatalog);
        name = Required(name, "Nom de la collection");
        // The date order is checked only when both dates are given, so an open-ended collection is
        // accepted.
        if (start.HasValue && end.HasValue && end < start)
            throw new BusinessException("La date de fin précède la date de début.");
        await using var db = await DbAsync();
        if (await db.Collections.AnyAsync(x => x.Name == name && x.Id != (id ?? 0)))
            throw new BusinessException("Cette collection existe déjà.");
        Collection col;
        if (id is null) col = db.Collections.Add(new Collection()).Entity;
        else col = await db.Collections.FirstAsync(x => x.Id == id);
        col.Name = name;
        // Only the date part is kept, so any time of day passed in is dropped.
        col.StartDate = start?.Date; col.EndDate = end?.Date;
        col.IsActive = isActive;
        db.Audit(user.Id, "Collection enregistrée", name, Now);
        await db.SaveChangesAsync();
        return col;
    }

    // --- Articles ---------------------------------------------------------

    private static IQueryable<Product> WithDetails(IQueryable<Product> q) => q
        .Include(p => p.Category).Include(p => p.SubCategory)
        .Include(p => p.Brand).Include(p => p.Collection).Include(p => p.SizeGrid).Include(p => p.Supplier)
        .Include(p => p.Variants).ThenInclude(v => v.Size)
        .Include(p => p.Variants).ThenInclude(v => v.Color);

    public async Task<List<Product>> SearchProductsAsync(string? text = null, int? categoryId = null,
        bool includeInactive = false, int take = 500)
    {
        // Reading the catalogue needs only the view permission, unlike the write methods.
        Session.Require(Permission.ViewCatalog);
        await using var db = await DbAsync();
        // Split queries load the two variant includes in separate statements instead of one joined
        // result.
        var q = WithDetails(db.Products.AsNoTracking()).AsSplitQuery();
        if (!includeInactive) q = q.Where(p => p.IsActive);
        // A category id matches products filed under it either as main category or as subcategory.
        if (categoryId.HasValue) q = q.Where(p => p.CategoryId == categoryId || p.SubCategoryId == categoryId);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The trimmed text is wrapped for a contains-style match against name, reference,
            // brand name, and any variant's barcode or SKU.
            var t = "%" + text.Trim() + "%";
            q = q.Where(p => EF.Functions.Like(p.Name, t) || EF.Functions.Like(p.Reference, t)
                || EF.Functions.Like(p.Brand.Name, t)
                || p.Variants.Any(v => EF.Functions.Like(v.Barcode, t) || EF.Functions.Like(v.Sku, t)));
        }
        // Results are sorted by name before the cap, so the first take names alphabetically are
        // returned (500 by default).
        return await q.OrderBy(p => p.Name).Take(take).ToListAsync();
    }

    public async Task<Product?> GetProductAsync(int id)
    {
        await using var db = await DbAsync();
        // Returns null when no product has this id. No permission is checked here.
        return await WithDetails(db.Products.AsNoTracking()).AsSplitQuery().FirstOrDefaultAsync(p => p.Id == id);
    }

    /// <summary>Retrouve une variante par son code-barres (ou son SKU si l'article n'en a pas).</summary>
    public async Task<ProductVariant?> FindByBarcodeAsync(string code)
    {
        // Trimming first means a scan with trailing spaces or newline still matches, and an
        // all-blank code returns null without querying.
        code = code.Trim();
        if (code.Length == 0) return null;
        // The barcode is compared as typed, while the SKU is compared in upper case because
        // AddVariantAsync stores SKUs upper-cased.
        string sku = code.ToUpperInvariant();
        await using var db = await DbAsync();
        // Inactive variants and products are still found, so an old label can be looked up.
        return await db.ProductVariants.AsNoTracking()
            .Include(v => v.Product).ThenInclude(p => p.Category)
            .Include(v => v.Size).Include(v => v.Color)
            .FirstOrDefaultAsync(v => v.Barcode == code || v.Sku == sku);
    }

    /// <summary>Recherche de variantes vendables, utilisée par le pavé tactile de la caisse.</summary>
    public async Task<List<ProductVariant>> SearchVariantsAsync(string text, int take = 12)
    {
        Session.Require(Permission.ViewCatalog);
        await using var db = await DbAsync();
        // Delegates to VariantSearch with this method's own context.
        return await VariantSearch(db, text, take);
    }

    /// <summary>
    /// Static and internal so that it can run on a context owned by the caller.
    /// </summary>
    internal static async Task<List<ProductVariant>> VariantSearch(ElreRiaDbContext db, string text, int take)
    {
        // Blank text returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(text)) return new List<ProductVariant>();
        var t = "%" + text.Trim() + "%";
        // Only active variants of active products are returned, ordered by product name, then size
        // order, then colour order, capped at take (12 by default).
        return await db.ProductVariants.AsNoTracking()
            .Include(v => v.Product).ThenInclude(p => p.Category)
            .Include(v => v.Size).Include(v => v.Color)
            .Where(v => v.IsActive && v.Product.IsActive && (EF.Functions.Like(v.Product.Name, t)
                || EF.Functions.Like(v.Product.Reference, t) || EF.Functions.Like(v.Product.Brand.Name, t)
                || EF.Functions.Like(v.Barcode, t) || EF.Functions.Like(v.Sku, t)))
            .OrderBy(v => v.Product.Name).ThenBy(v => v.Size.SortOrder).ThenBy(v => v.Color.SortOrder)
            .Take(take).ToListAsync();
    }

    public async Task<Product> CreateProductAsync(ProductInput input)
    {
        var user = Session.Require(Permission.ManageCatalog);
        Validate(input);
        // A product with no checked size would have no sellable variant, so creation is refused.
        if (input.Variants.Count == 0) throw new BusinessException("Cochez au moins une taille dans la grille.");
        await using var db = await DbAsync();
        // The transaction spans the three saves below. If any later step throws, disposal without
        // commit rolls back the product already inserted.
        await using var tx = await db.Database.BeginTransactionAsync();
        await CheckDuplicateNameAsync(db, input, null);
        var sizes = await LoadSizesAsync(db, input);
        // All colours are loaded, including inactive ones, so any colour id in the input can be
        // resolved.
        var colors = await db.Colors.ToDictionaryAsync(x => x.Id);
        await CheckBarcodesAsync(db, input, null);

        var p = new Product { CreatedAt = Now, UpdatedAt = Now };
        Apply(p, input);
        p.PurchasePrice = input.PurchasePrice;
        p.SalePrice = input.SalePrice;
        db.Products.Add(p);
        await db.SaveChangesAsync(); // l'article reçoit son identifiant, utilisé dans les SKU

        // Each new variant is paired with its initial quantity so stock can be applied once the
        // variants exist.
        var created = new List<(ProductVariant variant, decimal qty)>();
        foreach (var vi in input.Variants)
            created.Add((await AddVariantAsync(db, p, vi, sizes, colors), vi.InitialQuantity));
        // Variants are saved first so they have identifiers when stock is applied to them.
        await db.SaveChangesAsync();
        // Only positive initial quantities produce an opening stock entry; zero leaves the variant
        // with no movement.
        foreach (var (v, qty) in created.Where(x => x.qty > 0))
            db.ApplyStock(v, qty, StockMovementType.OpeningStock, user.Id, Now, reason: "Stock initial");
        db.Audit(user.Id, "Création article",
            $"{p.Name} — {created.Count} variante(s), achat {input.PurchasePrice} / vente {input.SalePrice}", Now);
        await db.SaveChangesAsync();
        // Nothing is visible to other contexts until this commit.
        await tx.CommitAsync();
        return p;
    }

    public async Task<Product> UpdateProductAsync(int id, ProductInput input)
    {
        var user = Session.Require(Permission.ManageCatalog);
        Validate(input);
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        // Variants are loaded tracked so that matching, editing and deactivation below change the
        // stored rows.
        var p = await db.Products.Include(x => x.Variants).FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new BusinessException("Article introuvable.");

        // A price change is any difference in product prices, or in the prices of variants that
        // already exist for the same size and colour. Prices on newly added combinations do not
        // count.
        bool priceChanged = p.SalePrice != input.SalePrice || p.PurchasePrice != input.PurchasePrice
            || input.Variants.Any(vi =>
            {
                var v = Match(p, vi);
                return v is not null && (v.SalePrice != vi.SalePrice || v.PurchasePrice != vi.PurchasePrice);
            });
        // A non-owner may still save every other field as long as all prices are unchanged.
        if (priceChanged && !user.IsOwner)
            throw new PermissionDeniedException("Seul le propriétaire peut modifier les prix.");

        await CheckDuplicateNameAsync(db, input, id);
        // Passing the loaded product keeps sizes it already uses allowed even if they are no
        // longer in its grid.
        var sizes = await LoadSizesAsync(db, input, p);
        var colors = await db.Colors.ToDictionaryAsync(x => x.Id);
        await CheckBarcodesAsync(db, input, p);

        // Logged before Apply, because the message reads the old prices from the entity before
        // they are overwritten.
        if (priceChanged)
            db.Audit(user.Id, "Changement de prix", $"{p.Name} : achat {p.PurchasePrice}→{input.PurchasePrice}, vente {p.SalePrice}→{input.SalePrice}", Now);
        Apply(p, input);
        p.PurchasePrice = input.PurchasePrice;
        p.SalePrice = input.SalePrice;
        p.UpdatedAt = Now;

        var added = new List<(ProductVariant variant, decimal qty)>();
        foreach (var vi in input.Variants)
        {
            var existing = Match(p, vi);
            if (existing is not null)
            {
                // A blank barcode in the input keeps the variant's current code instead of
                // clearing it.
                if (!string.IsNullOrWhiteSpace(vi.Barcode)) existing.Barcode = vi.Barcode.Trim();
                existing.SalePrice = vi.SalePrice;
                existing.PurchasePrice = vi.PurchasePrice;
                existing.MinStock = vi.MinStock;
                existing.IsActive = vi.IsActive;
                existing.UpdatedAt = Now;
            }
            else added.Add((await AddVariantAsync(db, p, vi, sizes, colors), vi.InitialQuantity));
        }
        // Variantes presentes en base mais absentes de la grille cochee : on les retire
        // du catalogue (desactivees) sans supprimer leur ligne, encore reference par l'historique des ventes.
        foreach (var v in p.Variants.Where(v => v.Id != 0
            && !input.Variants.Any(vi => vi.SizeId == v.SizeId && vi.ColorId == v.ColorId))) v.IsActive = false;
        // New variants need their identifiers before stock is applied. A deactivated combination
        // that is checked again is matched above, and its IsActive then comes from the input.
        await db.SaveChangesAsync();
        foreach (var (v, qty) in added.Where(x => x.qty > 0))
            db.ApplyStock(v, qty, StockMovementType.OpeningStock, user.Id, Now, reason: "Stock initial");
        db.Audit(user.Id, "Modification article", p.Name, Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return p;
    }

    /// <summary>
    /// Only the product flag changes; its variants keep their own IsActive values.
    /// </summary>
    public async Task SetProductActiveAsync(int id, bool active)
    {
        var user = Session.Require(Permission.ManageCatalog);
        await using var db = await DbAsync();
        var p = await db.Products.FirstAsync(x => x.Id == id);
        p.IsActive = active;
        p.UpdatedAt = Now;
        db.Audit(user.Id, active ? "Article réactivé" : "Article désactivé", p.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Variants are identified by the size and colour pair. A null colour id matches only a variant
    /// without colour.
    /// </summary>
    private static ProductVariant? Match(Product p, VariantInput vi)
        => p.Variants.FirstOrDefault(v => v.SizeId == vi.SizeId && v.ColorId == vi.ColorId);

    /// <summary>
    /// Instance wrapper that supplies the service clock to the static overload.
    /// </summary>
    private Task<ProductVariant> AddVariantAsync(ElreRiaDbContext db, Product p, VariantInput vi,
        IReadOnlyDictionary<int, Size> sizes, IReadOnlyDictionary<int, Color> colors)
        => AddVariantAsync(db, p, vi, sizes, colors, Now);

    /// <summary>
    /// Static with an explicit time so that it can be called where no service clock is available.
    /// </summary>
    internal static async Task<ProductVariant> AddVariantAsync(ElreRiaDbContext db, Product p, VariantInput vi,
        IReadOnlyDictionary<int, Size> sizes, IReadOnlyDictionary<int, Color> colors, DateTime now)
    {
        // The size must already be in the dictionary, which LoadSizesAsync checks for every input
        // variant before this runs. A missing colour id becomes a business error, and a null
        // colour id means no colour.
        var size = sizes[vi.SizeId];
        Color? color = vi.ColorId is int cid
            ? colors.GetValueOrDefault(cid) ?? throw new BusinessException("Couleur introuvable.")
            : null;
        // The SKU is the product id padded to five digits, the size label and the optional colour
        // name, with whitespace removed and upper-cased. Product 42, size "XL", colour "Bleu nuit"
        // gives "00042-XL-BLEUNUIT".
        var v = new ProductVariant
        {
            Product = p, ProductId = p.Id, SizeId = size.Id, Size = size,
            ColorId = color?.Id, Color = color,
            // SKU calculé depuis l'identifiant de l'article (déjà connu), sans espaces.
            Sku = string.Concat($"{p.Id:D5}-{size.Label}{(color is null ? "" : "-" + color.Name)}"
                .Where(ch => !char.IsWhiteSpace(ch))).ToUpperInvariant(),
            Barcode = string.IsNullOrWhiteSpace(vi.Barcode) ? await db.NextBarcodeAsync() : vi.Barcode.Trim(),
            SalePrice = vi.SalePrice, PurchasePrice = vi.PurchasePrice,
            MinStock = vi.MinStock, IsActive = vi.IsActive, UpdatedAt = now,
        };
        // Adding to the product's collection lets EF insert the variant with the next save and
        // lets Match find it afterwards.
        p.Variants.Add(v);
        return v;
    }

    private static void Validate(ProductInput input)
    {
        // Only checks the product-level fields here. The trimmed name is applied later by Apply.
        Required(input.Name, "Nom");
        NonNegative(input.PurchasePrice, "Prix d'achat");
        NonNegative(input.SalePrice, "Prix de vente");
        NonNegative(input.MinStock, "Stock minimum");
        Whole(input.MinStock, "Stock minimum");
        // A grid id of 0 means none was chosen.
        if (input.SizeGridId == 0) throw new BusinessException("Choisissez une grille de tailles.");
        // The same size and colour pair may appear only once, since Match relies on that pair to
        // find a variant.
        if (input.Variants.GroupBy(v => (v.SizeId, v.ColorId)).FirstOrDefault(g => g.Count() > 1) is not null)
            throw new BusinessException("Une même taille et couleur apparaît deux fois.");
        foreach (var v in input.Variants)
        {
            NonNegative(v.InitialQuantity, "Quantité initiale"); Whole(v.InitialQuantity, "Quantité initiale");
            // Variant prices and thresholds must not be negative; only the initial quantity must
            // also be whole.
            if (v.SalePrice < 0 || v.PurchasePrice < 0 || v.MinStock < 0) throw new BusinessException("Prix ou seuil de variante invalide.");
        }
    }

    private static void Apply(Product p, ProductInput i)
    {
        // Prices are not copied here; callers set them themselves, which lets UpdateProductAsync
        // compare old and new prices first.
        p.Name = i.Name.Trim();
        // Blank reference and description are stored as null rather than as empty strings.
        p.Reference = string.IsNullOrWhiteSpace(i.Reference) ? null : i.Reference.Trim();
        p.CategoryId = i.CategoryId; p.SubCategoryId = i.SubCategoryId;
        p.BrandId = i.BrandId; p.CollectionId = i.CollectionId;
        p.Gender = i.Gender; p.SizeGridId = i.SizeGridId;
        p.Description = string.IsNullOrWhiteSpace(i.Description) ? null : i.Description.Trim();
        p.MinStock = i.MinStock; p.SupplierId = i.SupplierId; p.PhotoPath = i.PhotoPath;
        p.IsActive = i.IsActive;
    }

    /// <summary>Tailles autorisées pour un article : sa grille, plus (en modification)
    /// les tailles qu'il utilise déjà — sans ça, désactiver une taille bloquerait
    /// définitivement l'enregistrement dès qu'un article historique y est lié.</summary>
    private static async Task<Dictionary<int, Size>> LoadSizesAsync(ElreRiaDbContext db, ProductInput input,
        Product? existing = null)
    {
        // The grid only has to exist. An inactive grid is still accepted.
        if (!await db.SizeGrids.AnyAsync(g => g.Id == input.SizeGridId))
            throw new BusinessException("Grille de tailles introuvable.");
        // Size ids already used by the product's variants stay allowed. For a new product this
        // list is empty.
        var kept = existing?.Variants.Select(v => v.SizeId).ToList() ?? new List<int>();
        // Sizes come from the chosen grid plus the kept ones. A product moved to a new grid keeps
        // its old sizes valid, but a new variant must use the new grid.
        var sizes = await db.Sizes.Where(x => x.SizeGridId == input.SizeGridId || kept.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        // Every checked size must be one of those loaded, otherwise the dictionary lookup in
        // AddVariantAsync would have no entry.
        if (input.Variants.Any(v => !sizes.ContainsKey(v.SizeId)))
            throw new BusinessException("Une taille cochée n'appartient pas à la grille choisie.");
        return sizes;
    }

    private static async Task CheckBarcodesAsync(ElreRiaDbContext db, ProductInput input, Product? existing)
    {
        // Only non-blank codes are checked, trimmed the same way AddVariantAsync and
        // UpdateProductAsync store them.
        var given = input.Variants.Where(v => !string.IsNullOrWhiteSpace(v.Barcode))
            .Select(v => (Code: v.Barcode.Trim(), v)).ToList();
        // deux variantes du même article ne peuvent pas partager un code
        var dup = given.GroupBy(x => x.Code).FirstOrDefault(g => g.Count() > 1);
        // Codes in the input are compared exactly, so two identical codes on two variants of this
        // product are refused.
        if (dup is not null) throw new BusinessException($"Le code-barres {dup.Key} est saisi sur deux variantes.");
        foreach (var (code, vi) in given)
        {
            // When editing, the variant for the same size and colour is excluded, so keeping its
            // own current code is not a conflict. A new variant compares against Id 0.
            var mine = existing is null ? null : Match(existing, vi);
            var owner = await db.ProductVariants.Where(v => v.Barcode == code && v.Id != (mine == null ? 0 : mine.Id))
                .Select(v => v.Product.Name).FirstOrDefaultAsync();
            // The error names the product that already holds the code.
            if (owner is not null) throw new BusinessException($"Le code-barres {code} est déjà attribué à « {owner} ».");
        }
    }

    /// <summary>Au-delà du SKU : deux articles d'une même marque ne peuvent pas porter le même nom.</summary>
    private static async Task CheckDuplicateNameAsync(ElreRiaDbContext db, ProductInput input, int? productId)
    {
        // The name is trimmed as Apply will store it, and compared only with products of the same
        // brand, excluding the product being edited.
        string n = input.Name.Trim();
        if (await db.Products.AnyAsync(p => p.Name == n && p.BrandId == input.BrandId && p.Id != (productId ?? 0)))
            throw new BusinessException($"Un article « {n} » existe déjà pour cette marque.");
    }

    // --- Partenaires -------------------------------------------------------

    public async Task<List<Supplier>> ListSuppliersAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        // No permission is checked for listing suppliers.
        return await db.Suppliers.AsNoTracking().Where(x => includeInactive || x.IsActive).OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<Supplier> SaveSupplierAsync(int? id, PartyInput input)
    {
        // Suppliers need their own permission, separate from catalogue management.
        var user = Session.Require(Permission.ManageSuppliers);
        await using var db = await DbAsync();
        Supplier s;
        if (id is null) s = db.Suppliers.Add(new Supplier { CreatedAt = Now }).Entity;
        else s = await db.Suppliers.FirstAsync(x => x.Id == id);
        // Fields are assigned after the entity is attached. If the name is refused, the unsaved
        // context is discarded and nothing is written.
        s.Name = Required(input.Name, "Nom");
        s.Phone = input.Phone?.Trim(); s.Address = input.Address?.Trim();
        s.Notes = input.Notes?.Trim(); s.IsActive = input.IsActive;
        db.Audit(user.Id, "Fournisseur enregistré", s.Name, Now);
        await db.SaveChangesAsync();
        return s;
    }

    public async Task<List<Customer>> ListCustomersAsync(string? text = null, bool includeInactive = false)
    {
        await using var db = await DbAsync();
        // Inactive customers are excluded unless asked for, and the optional text matches name or
        // phone.
        var q = db.Customers.AsNoTracking().Where(x => includeInactive || x.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = "%" + text.Trim() + "%";
            q = q.Where(x => EF.Functions.Like(x.Name, t) || EF.Functions.Like(x.Phone, t));
        }
        return await q.OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<Customer> SaveCustomerAsync(int? id, PartyInput input)
    {
        // Saving a customer is allowed with the view permission.
        var user = Session.Require(Permission.ViewCustomers);
        await using var db = await DbAsync();
        Customer c;
        if (id is null) c = db.Customers.Add(new Customer { CreatedAt = Now }).Entity;
        else c = await db.Customers.FirstAsync(x => x.Id == id);
        c.Name = Required(input.Name, "Nom");
        c.Phone = input.Phone?.Trim(); c.Address = input.Address?.Trim();
        c.Notes = input.Notes?.Trim(); c.IsActive = input.IsActive;
        db.Audit(user.Id, "Client enregistré", c.Name, Now);
        await db.SaveChangesAsync();
        return c;
    }

    public async Task<List<Sale>> CustomerHistoryAsync(int customerId)
    {
        Session.Require(Permission.ViewCustomers);
        await using var db = await DbAsync();
        // Draft sales are left out. The rest come with their lines, newest id first.
        return await db.Sales.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.CustomerId == customerId && x.Status != SaleStatus.Draft)
            .OrderByDescending(x => x.Id).ToListAsync();
    }
}
