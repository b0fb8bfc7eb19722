using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ElreRia.Tests;

/// <summary>The services as the program joins them, on a real SQLite file in a temporary folder.</summary>
public sealed class TestApp : IAsyncDisposable
{
    public string Dir { get; }
    public TestClock Clock { get; } = new();
    public ServiceProvider Services { get; private set; } = null!;

    private TestApp(string dir) => Dir = dir;

    public static async Task<TestApp> StartAsync(string? dir = null)
    {
        var app = new TestApp(dir ?? Path.Combine(Path.GetTempPath(), "elreria-" + Guid.NewGuid().ToString("N")));
        await app.RestartAsync();
        return app;
    }

    /// <summary>A fresh provider on the same folder, as when the program starts again.</summary>
    public async Task RestartAsync()
    {
        if (Services is not null) await Services.DisposeAsync();
        Services = new ServiceCollection().AddElreRiaCore(new AppPaths(Dir), Clock).BuildServiceProvider();
        await Get<DatabaseInitializer>().InitializeAsync();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public Task<ElreRiaDbContext> DbAsync() => Get<IDbContextFactory<ElreRiaDbContext>>().CreateDbContextAsync();

    /// <summary>A cash sale at the open till, a generous amount handed over.</summary>
    public async Task<Sale> SellAsync(int? customerId, params SaleRequestLine[] lines)
    {
        var sales = Get<SaleService>();
        var cash = (await sales.PaymentMethodsAsync()).First(m => m.Kind == PaymentKind.Cash);
        return await sales.CompleteAsync(new SaleRequest(Guid.NewGuid(), lines, cash.Id, 1_000_000, customerId));
    }

    /// <summary>First run: the owner account, signed in.</summary>
    public async Task<User> OwnerAsync(string name = "patron", string password = "secret")
    {
        var auth = Get<AuthService>();
        await auth.CreateOwnerAsync(name, "Le Patron", password);
        return await auth.LoginAsync(name, password);
    }

    /// <summary>An employee with the given rights, signed in instead of the owner.</summary>
    public async Task<User> EmployeeAsync(Permission rights, decimal maxDiscount = 0, string name = "vendeur")
    {
        var auth = Get<AuthService>();
        await auth.SaveUserAsync(null, new UserInput(name, "Employé", "pass1234", null, rights, maxDiscount, true));
        return await auth.LoginAsync(name, "pass1234");
    }

    /// <summary>An article in the clothing grid with one variant per size (and colour when given).</summary>
    public async Task<Product> ProductAsync(string name, decimal buy, decimal sell, decimal qty, params string[] sizes)
    {
        var catalog = Get<CatalogService>();
        var grid = (await catalog.ListSizeGridsAsync()).First(g => g.Name == "Vêtements");
        var variants = grid.Sizes.Where(s => sizes.Contains(s.Label)).Select(s => new VariantInput(s.Id, null, InitialQuantity: qty)).ToList();
        return await catalog.CreateProductAsync(new ProductInput
        {
            Name = name, PurchasePrice = buy, SalePrice = sell, SizeGridId = grid.Id, Variants = variants,
        });
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>A clock the test sets, backwards too (FakeTimeProvider refuses to go back).</summary>
public sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
    /// <summary>Moves the clock on at each read, as a real one does between two reads.</summary>
    public TimeSpan Step { get; set; }
    public override DateTimeOffset GetUtcNow() => (Now += Step) - Step;
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    public void Advance(TimeSpan by) => Now += by;
}
