/*
 * Integration tests for the admin-side services, each run against a fresh TestApp. The scenarios
 * cover purchases and their stock effect, supplier and customer records, user accounts and roles,
 * settings and passwords, backups, and the activity reset. Each test signs in through
 * app.OwnerAsync or app.EmployeeAsync before calling services, because those calls are checked
 * against the signed-in user's permissions. Assertions read stored state back through app.DbAsync
 * or the services, and RestartAsync is used to show that changes persist.
 */
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ElreRia.Tests;

public class AdminTests
{
    /// <summary>
    /// Reads a variant's stored quantity and own purchase price through a fresh context that is
    /// disposed on return, so the values come from the database. SingleAsync throws unless exactly
    /// one variant has that id.
    /// </summary>
    private static async Task<(decimal Quantity, decimal? Cost)> StockAsync(TestApp app, int variantId)
    {
        await using var db = await app.DbAsync();
        return await db.ProductVariants.Where(v => v.Id == variantId).Select(v => ValueTuple.Create(v.Quantity, v.PurchasePrice)).SingleAsync();
    }

    [Fact]
    public async Task PurchaseRaisesStockAndCostAndItsEditOrDeleteNetsTheStockBack()
    {
        await using var app = await TestApp.StartAsync();
        var (lookup, purchases, admin) = (app.Get<StockLookupService>(), app.Get<PurchaseService>(), app.Get<AdminService>());
        await app.OwnerAsync();
        var product = await app.ProductAsync("Chemise lin", 1000, 2500, 5, "S", "M");
        var (s, m) = (product.Variants[0], product.Variants[1]);
        var supplier = await app.Get<CatalogService>().SaveSupplierAsync(null, new PartyInput("Textiles Oran", null, null, null, true));

        // Barcode lookup ignores surrounding spaces, and SKU lookup ignores case; the search by
        // the text "lin" returns both variants in S, M order.
        Assert.Equal(s.Id, (await lookup.FindForPurchaseAsync(" " + s.Barcode + " "))?.Id);
        Assert.Equal(m.Id, (await lookup.FindForPurchaseAsync(m.Sku.ToLowerInvariant()))?.Id);
        Assert.Equal([s.Id, m.Id], (await lookup.SearchForPurchaseAsync("lin")).Select(v => v.Id));

        var day = app.Clock.GetLocalNow().DateTime.Date;
        // Expected total is 10 × 1200 + 2 × 1000 = 14000. The invoice number is stored trimmed,
        // and the purchase gets the first number of the sequence.
        var bought = await purchases.CreateAsync(new PurchaseRequest(supplier.Id, " F-12 ", day, null, [new(s.Id, 10, 1200), new(m.Id, 2, 1000)]));
        Assert.Equal(("A2026-000001", "F-12", 14000m), (bought.Number, bought.InvoiceNumber, bought.Total));
        // Stock is the 5 created by ProductAsync plus 10 bought, giving 15. S now carries its own
        // cost of 1200.
        Assert.Equal((15m, (decimal?)1200m), await StockAsync(app, s.Id));
        // M gains 2 to reach 7, yet its own cost is expected to stay null after being bought at
        // 1000.
        Assert.Equal((7m, (decimal?)null), await StockAsync(app, m.Id));
        // Buying a product's variant from a supplier links that supplier to the product.
        Assert.Equal(supplier.Id, (await app.Get<CatalogService>().GetProductAsync(product.Id))!.SupplierId);
        // The list range runs from day to day+1 and includes the purchase; the supplier filter
        // narrows it, so supplier.Id + 1 matches nothing and the next day's range is empty.
        Assert.Equal(bought.Id, Assert.Single(await purchases.ListAsync(day, day.AddDays(1), supplier.Id)).Id);
        Assert.Empty(await purchases.ListAsync(day, day.AddDays(1), supplier.Id + 1));
        Assert.Empty(await purchases.ListAsync(day.AddDays(1), day.AddDays(2)));
        Assert.Equal(2, Assert.Single(await lookup.SupplierPurchasesAsync(supplier.Id)).Lines.Count);
        // A fractional quantity (2.5) is refused as a business error.
        await Assert.ThrowsAsync<BusinessException>(() => purchases.CreateAsync(new PurchaseRequest(null, null, day, null, [new(s.Id, 2.5m, 1)])));
        // An unknown variant id is refused as a business error.
        await Assert.ThrowsAsync<BusinessException>(() => purchases.CreateAsync(new PurchaseRequest(null, null, day, null, [new(-1, 1, 1)])));

        // Edit: old 10 + 2 undone, new 7 applied at a new cost.
        var edited = await admin.UpdatePurchaseAsync(bought.Id, new PurchaseRequest(supplier.Id, "F-12", day, null, [new(s.Id, 7, 1100)]));
        // The edit total is 7 × 1100 = 7700.
        Assert.Equal(7700m, edited.Total);
        // S goes 15 − 10 + 7 = 12 and takes the new cost of 1100.
        Assert.Equal((12m, (decimal?)1100m), await StockAsync(app, s.Id));
        // M's 2 bought units are removed, giving 7 − 2 = 5.
        Assert.Equal(5m, (await StockAsync(app, m.Id)).Quantity);
        Assert.Single(Assert.Single(await purchases.ListAsync(day, day.AddDays(1))).Lines);

        // Deleting the purchase removes its 7 units from S, so 12 − 7 = 5, back to the starting
        // stock.
        await admin.DeletePurchaseAsync(bought.Id);
        Assert.Equal(5m, (await StockAsync(app, s.Id)).Quantity);
        Assert.Empty(await purchases.ListAsync(day, day.AddDays(1)));

        // An employee with only Stock rights can still record a purchase, but deleting one needs
        // more.
        await app.EmployeeAsync(Permission.Stock);
        var again = await purchases.CreateAsync(new PurchaseRequest(null, null, day, null, [new(s.Id, 1, 1000)]));
        await Assert.ThrowsAsync<PermissionDeniedException>(() => admin.DeletePurchaseAsync(again.Id));
    }

    [Fact]
    public async Task SuppliersAndCustomersAreSavedSearchedAndDeletedOnlyWithoutHistory()
    {
        await using var app = await TestApp.StartAsync();
        var (catalog, admin) = (app.Get<CatalogService>(), app.Get<AdminService>());
        await app.OwnerAsync();
        // The phone is given with spaces; the edit below saves it again trimmed.
        var used = await catalog.SaveSupplierAsync(null, new PartyInput("Textiles Oran", " 0550 11 ", null, null, true));
        var spare = await catalog.SaveSupplierAsync(null, new PartyInput("Atelier Blida", null, null, null, false));
        used = await catalog.SaveSupplierAsync(used.Id, new PartyInput("Textiles d'Oran", "0550 11", "Oran", null, true));
        // Without an argument the list holds active suppliers only, so the inactive one appears
        // only with true, sorted by name.
        Assert.Equal(["Textiles d'Oran"], (await catalog.ListSuppliersAsync()).Select(x => x.Name));
        Assert.Equal(["Atelier Blida", "Textiles d'Oran"], (await catalog.ListSuppliersAsync(true)).Select(x => x.Name));

        var grid = (await catalog.ListSizeGridsAsync()).First(g => g.Name == "Taille unique");
        var scarf = await catalog.CreateProductAsync(new ProductInput
        {
            Name = "Foulard", PurchasePrice = 300, SalePrice = 800, SizeGridId = grid.Id, SupplierId = spare.Id,
            Variants = [new VariantInput(grid.Sizes[0].Id, null, InitialQuantity: 4)],
        });
        // This purchase gives the "used" supplier a history, even though the product belongs to
        // the other supplier.
        await app.Get<PurchaseService>().CreateAsync(new PurchaseRequest(used.Id, null, DateTime.Today, null, [new(scarf.Variants[0].Id, 1, 300)]));
        Assert.Single(await app.Get<StockLookupService>().SupplierPurchasesAsync(used.Id));
        // A supplier with purchases cannot be deleted.
        await Assert.ThrowsAsync<BusinessException>(() => admin.DeleteSupplierAsync(used.Id));
        await admin.DeleteSupplierAsync(spare.Id);
        // Deleting the product's supplier leaves the product in place with SupplierId cleared.
        Assert.Null((await catalog.GetProductAsync(scarf.Id))!.SupplierId);
        Assert.Single(await catalog.ListSuppliersAsync(true));

        var amine = await catalog.SaveCustomerAsync(null, new PartyInput("Amine B.", "0661 22 33", null, null, true));
        var sara = await catalog.SaveCustomerAsync(null, new PartyInput("Sara K.", "0770", null, null, true));
        // Customer search matches a phone prefix and, in the next line, a lowercase part of the
        // name.
        Assert.Equal([amine.Id], (await catalog.ListCustomersAsync("0661")).Select(c => c.Id));
        Assert.Equal([sara.Id], (await catalog.ListCustomersAsync("sar")).Select(c => c.Id));
        // A cash session is opened first because the sale below is made through app.SellAsync.
        await app.Get<CashService>().OpenAsync(0);
        var sale = await app.SellAsync(amine.Id, new SaleRequestLine(scarf.Variants[0].Id, 1, 0));
        Assert.Equal(sale.Id, Assert.Single(await catalog.CustomerHistoryAsync(amine.Id)).Id);
        // A customer with a sale in their history cannot be deleted, while one without can.
        await Assert.ThrowsAsync<BusinessException>(() => admin.DeleteCustomerAsync(amine.Id));
        await admin.DeleteCustomerAsync(sara.Id);
        // Even with inactive customers included, only one remains, so the delete removed the
        // record.
        Assert.Equal([amine.Id], (await catalog.ListCustomersAsync(includeInactive: true)).Select(c => c.Id));

        await app.EmployeeAsync(Permission.ManageSuppliers | Permission.ViewCustomers);
        // Supplier and customer-view rights are not enough to delete a customer.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => admin.DeleteCustomerAsync(amine.Id));
    }

    [Fact]
    public async Task OwnerManagesAccountsAndRolesWithinTheirRules()
    {
        await using var app = await TestApp.StartAsync();
        var auth = app.Get<AuthService>();
        var owner = await app.OwnerAsync();
        var cashier = await auth.SaveRoleAsync(null, "Caissier", Permission.Sales | Permission.CashManage);
        // Role names are compared after trimming, so " Caissier " counts as a duplicate.
        await Assert.ThrowsAsync<BusinessException>(() => auth.SaveRoleAsync(null, " Caissier ", Permission.Sales));
        var ownerRole = (await auth.ListRolesAsync()).First(r => r.Name == "Propriétaire");
        // The owner role can be neither renamed nor deleted.
        await Assert.ThrowsAsync<BusinessException>(() => auth.SaveRoleAsync(ownerRole.Id, "Chef", Permission.Sales));
        await Assert.ThrowsAsync<BusinessException>(() => auth.DeleteRoleAsync(ownerRole.Id));

        var amina = await auth.SaveUserAsync(null, new UserInput("amina", "Amina", "pass1234", cashier.Id, cashier.Permissions, 500, true));
        // Usernames are also trimmed before the duplicate check.
        await Assert.ThrowsAsync<BusinessException>(() => auth.SaveUserAsync(null, new UserInput(" amina ", null, "autre1", null, Permission.Sales, 0, true)));
        // A new user without a password is refused.
        await Assert.ThrowsAsync<BusinessException>(() => auth.SaveUserAsync(null, new UserInput("karim", null, null, null, Permission.Sales, 0, true)));
        // The owner account cannot be saved inactive with no permissions.
        await Assert.ThrowsAsync<BusinessException>(() => auth.SaveUserAsync(owner.Id, new UserInput("patron", null, null, null, Permission.None, 0, false)));
        // A role still assigned to a user cannot be deleted.
        await Assert.ThrowsAsync<BusinessException>(() => auth.DeleteRoleAsync(cashier.Id));
        Assert.Equal(["patron", "amina"], (await auth.ListUsersAsync()).Select(u => u.Username));

        // Owner edits keep the owner's rights; an employee edit without password keeps the old one.
        await auth.SaveUserAsync(owner.Id, new UserInput("patron", "Le Chef", null, null, Permission.None, 0, true));
        // An empty password keeps the old one, as the login with "pass1234" shows. Clearing the
        // role here frees the cashier role for deletion.
        await auth.SaveUserAsync(amina.Id, new UserInput("amina", "Amina", "", null, Permission.Sales, 0, true));
        await auth.DeleteRoleAsync(cashier.Id);
        // Three roles remain after the cashier role is deleted.
        Assert.Equal(3, (await auth.ListRolesAsync()).Count);
        var users = await auth.ListUsersAsync();
        Assert.Equal((Permission.All, true), (users[0].Permissions, users[0].IsActive));
        // After the edit the user holds Sales directly and no longer has a role.
        Assert.Equal((Permission.Sales, (int?)null), (users[1].Permissions, users[1].RoleId));

        // Logging in switches the current user, so the next calls run with this user's rights.
        var signedIn = await auth.LoginAsync("amina", "pass1234");
        Assert.True(signedIn.Has(Permission.Sales) && !signedIn.Has(Permission.CashManage));
        // Only Sales is held, so listing users and saving roles are denied.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => auth.ListUsersAsync());
        await Assert.ThrowsAsync<PermissionDeniedException>(() => auth.SaveRoleAsync(null, "X", Permission.Sales));

        // The owner signs back in to make the deactivation.
        await auth.LoginAsync("patron", "secret");
        await auth.SaveUserAsync(amina.Id, new UserInput("amina", "Amina", null, null, Permission.Sales, 0, false));
        // A deactivated account can no longer log in, even with the right password.
        await Assert.ThrowsAsync<BusinessException>(() => auth.LoginAsync("amina", "pass1234"));
    }

    [Fact]
    public async Task SettingsNeedTheirRightAndAValidTicketWidthAndPasswordsChangeOnlyWithTheCurrentOne()
    {
        await using var app = await TestApp.StartAsync();
        var (settings, auth) = (app.Get<SettingsService>(), app.Get<AuthService>());
        await app.OwnerAsync();
        await settings.SaveAsync(new ShopSettings { ShopName = "Elre Ria", TicketWidthMm = 58, HiddenHomeCategoryIds = [3] });
        // A ticket width of 70 mm is refused, and the failed save leaves the previously saved
        // settings in place.
        await Assert.ThrowsAsync<BusinessException>(() => settings.SaveAsync(new ShopSettings { ShopName = "X", TicketWidthMm = 70 }));
        Assert.Equal("Elre Ria", (await settings.GetAsync()).ShopName);

        await auth.ChangeOwnPasswordAsync("secret", "nouveau");
        // A change is refused when the current password is wrong.
        await Assert.ThrowsAsync<BusinessException>(() => auth.ChangeOwnPasswordAsync("secret", "autre1"));
        // A change is refused when the new password "abc" is too short.
        await Assert.ThrowsAsync<BusinessException>(() => auth.ChangeOwnPasswordAsync("nouveau", "abc"));
        // After this call the employee can change a password whose current value is "pass1234", so
        // the employee signs in with it.
        await app.EmployeeAsync(Permission.All & ~Permission.Settings);
        // Every right except Settings still cannot save the settings.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => settings.SaveAsync(new ShopSettings()));
        await auth.ChangeOwnPasswordAsync("pass1234", "vendeur2");

        await app.RestartAsync();
        var saved = await app.Get<SettingsService>().GetAsync();
        // After the restart the settings read back as saved, including the single hidden category.
        Assert.Equal(("Elre Ria", 58, 3), (saved.ShopName, saved.TicketWidthMm, Assert.Single(saved.HiddenHomeCategoryIds)));
        // The old owner password stops working once it has been changed.
        await Assert.ThrowsAsync<BusinessException>(() => app.Get<AuthService>().LoginAsync("patron", "secret"));
        await app.Get<AuthService>().LoginAsync("patron", "nouveau");
        await app.Get<AuthService>().LoginAsync("vendeur", "vendeur2");
    }

    [Fact]
    public async Task BackupsPassTheIntegrityCheckArePrunedAndRestoreTheData()
    {
        await using var app = await TestApp.StartAsync();
        var backups = app.Get<BackupService>();
        await app.OwnerAsync();
        await app.ProductAsync("Chemise", 1000, 2500, 5, "S");
        var saved = await backups.CreateBackupAsync();
        // IntegrityCheckAsync returns "ok" for a sound SQLite file.
        Assert.Equal("ok", await DatabaseInitializer.IntegrityCheckAsync(saved));
        // The "usb" copy goes to a chosen folder; this copy is the one restored later, before
        // "Jean" exists.
        var usb = await backups.CreateBackupAsync("usb", Path.Combine(app.Dir, "usb"));
        Assert.Equal("ok", await DatabaseInitializer.IntegrityCheckAsync(usb));

        await app.ProductAsync("Jean", 2000, 4000, 5, "M");
        for (var i = 0; i < 3; i++) await backups.CreateBackupAsync("auto");
        // List puts newest first, and Prune(2) is expected to keep exactly the first two entries.
        var newest = backups.List().Take(2).Select(f => f.Name).ToList();
        backups.Prune(2);
        Assert.Equal(newest, backups.List().Select(f => f.Name));

        await backups.RestoreAsync(usb);
        // The internal folder holds 2 backups after pruning; restoring adds a copy of the current
        // data, giving 3.
        Assert.Equal(3, backups.List().Count);   // the copy taken before restoring
        await app.RestartAsync();
        await using (var db = await app.DbAsync())
            Assert.Equal(["Chemise"], await db.Products.Select(p => p.Name).ToListAsync());
        await app.Get<AuthService>().LoginAsync("patron", "secret");

        // Not one of its databases: plain text, and a valid SQLite file of another program.
        var text = Path.Combine(app.Dir, "notes.db");
        // The text is long enough to fill a header-sized read, so it is rejected for its content
        // and not for being short.
        await File.WriteAllTextAsync(text, "pas une base de données, mais un texte assez long pour la page d'en-tête.");
        // Plain text is refused with some exception.
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RestoreAsync(text));
        var other = Path.Combine(app.Dir, "autre.db");
        // Pooling=False closes the file when the connection is disposed, so the restore below can
        // open it.
        await using (var conn = new SqliteConnection($"Data Source={other};Pooling=False"))
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE Products (Id INTEGER)";
            await cmd.ExecuteNonQueryAsync();
        }
        // A SQLite file lacking this program's schema is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Get<BackupService>().RestoreAsync(other));
        await using (var db = await app.DbAsync())
            Assert.Equal(1, await db.Products.CountAsync());

        // A chosen folder is pruned there; the internal copies stay.
        var usbDir = Path.GetDirectoryName(usb)!;
        var latest = await backups.CreateBackupAsync("auto", usbDir);
        backups.Prune(1, usbDir);
        // The folder held the usb copy and latest; Prune(1) keeps only latest, matching the
        // elreria_*.db naming.
        Assert.Equal([latest], Directory.GetFiles(usbDir, "elreria_*.db"));
        // Pruning a chosen folder leaves the internal backups at 3.
        Assert.Equal(3, backups.List().Count);
    }

    [Fact]
    public async Task ResetClearsActivityAndStockButKeepsCatalogueAfterABackup()
    {
        await using var app = await TestApp.StartAsync();
        var admin = app.Get<AdminService>();
        await app.OwnerAsync();
        var shirt = (await app.ProductAsync("Chemise", 1000, 2500, 5, "S", "M")).Variants[0];
        var supplier = await app.Get<CatalogService>().SaveSupplierAsync(null, new PartyInput("Textiles Oran", null, null, null, true));
        var customer = await app.Get<CatalogService>().SaveCustomerAsync(null, new PartyInput("Amine", null, null, null, true));
        // The purchase, cash session, expense, sale, return and held cart below create activity of
        // every kind for the reset to clear.
        await app.Get<PurchaseService>().CreateAsync(new PurchaseRequest(supplier.Id, null, DateTime.Today, null, [new(shirt.Id, 3, 1000)]));
        var cash = app.Get<CashService>();
        await cash.OpenAsync(100);
        await cash.AddExpenseAsync(50, "Café");
        var sale = await app.SellAsync(customer.Id, new SaleRequestLine(shirt.Id, 2, 0));
        await app.Get<SaleService>().ReturnAsync(new ReturnRequest(sale.Id, [new(sale.Lines[0].Id, 1, true)], ReturnType.Refund, "Taille"));
        var cart = new Cart();
        cart.Add(shirt);
        await app.Get<SaleService>().HoldAsync(cart, "attente");

        await app.EmployeeAsync(Permission.All);
        // Even an employee with all permissions is denied the reset, so it is reserved for the
        // owner.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => admin.ResetActivityAsync());
        await app.Get<AuthService>().LoginAsync("patron", "secret");
        // The reset returns the path of the backup it takes before clearing.
        var backup = await admin.ResetActivityAsync();

        Assert.Equal("ok", await DatabaseInitializer.IntegrityCheckAsync(backup));
        await using (var db = await app.DbAsync())
        {
            Assert.Equal((0, 0, 0, 0, 0), (await db.Sales.CountAsync(), await db.SaleReturns.CountAsync(),
                await db.Purchases.CountAsync(), await db.CashSessions.CountAsync(), await db.StockMovements.CountAsync()));
            // Both variants are set to zero stock and not back to their starting quantities.
            Assert.Equal([0m, 0m], await db.ProductVariants.Select(v => v.Quantity).ToListAsync());
            // Products, suppliers, customers and both users survive the reset.
            Assert.Equal((1, 1, 1, 2), (await db.Products.CountAsync(), await db.Suppliers.CountAsync(),
                await db.Customers.CountAsync(), await db.Users.CountAsync()));
            // The only audit entry left names the backup file.
            Assert.Contains(Path.GetFileName(backup), Assert.Single(await db.AuditEntries.ToListAsync()).Details);
        }
        // Numbering starts again.
        await cash.OpenAsync(0);
        await app.Get<PurchaseService>().CreateAsync(new PurchaseRequest(null, null, DateTime.Today, null, [new(shirt.Id, 1, 1000)]));
        // Sale numbering restarts at the first number.
        Assert.Equal("V2026-000001", (await app.SellAsync(null, new SaleRequestLine(shirt.Id, 1, 0))).Number);
        await using (var db = await app.DbAsync())
            Assert.Equal(0m, await db.ProductVariants.Where(v => v.Id == shirt.Id).Select(v => v.Quantity).SingleAsync());
        // The backup holds the activity as it was.
        await using var copy = new ElreRiaDbContext(new DbContextOptionsBuilder<ElreRiaDbContext>().UseSqlite($"Data Source={backup};Pooling=False").Options);
        // The backup still holds two sale rows, while the live table was emptied.
        Assert.Equal(2, await copy.Sales.CountAsync());
    }
}
