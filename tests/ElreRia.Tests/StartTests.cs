/*
 * Tests start-up on a fresh temporary folder: creating and seeding the database, keeping shop
 * settings and the owner across a restart, the trial licence under a movable clock, refusing bad
 * licence files, and locking an account after failed logins. Each test starts its own TestApp and
 * disposes it at the end, so no folder or database is shared between tests. Time-dependent checks
 * use TestClock, which the test can move forwards and backwards.
 */
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using ElreRia.Licensing;
using Microsoft.EntityFrameworkCore;

namespace ElreRia.Tests;

public class StartTests
{
    [Fact]
    public async Task NewFolderGetsMigratedSeededDatabaseAndSecondStartKeepsIt()
    {
        await using var app = await TestApp.StartAsync();
        var paths = app.Get<AppPaths>();
        Assert.True(File.Exists(paths.DatabasePath));
        await using (var db = await app.DbAsync())
        {
            Assert.Equal(["Propriétaire", "Vendeur", "Gérant"], await db.Roles.OrderBy(r => r.Id).Select(r => r.Name).ToListAsync());
            Assert.Equal(3, await db.PaymentMethods.CountAsync());
            Assert.Contains(await db.Sizes.Select(s => s.Label).ToListAsync(), l => l == "TU");
            Assert.Equal("wal", await db.Database.SqlQueryRaw<string>("PRAGMA journal_mode").ToListAsync() is [var m] ? m : null);
        }
        // First run, as SetupViewModel does it: shop details, owner account, signed in.
        var shop = await app.Get<SettingsService>().GetAsync();
        shop.ShopName = "Boutique Lina";
        await app.Get<SettingsService>().SaveInternalAsync(shop);
        await app.OwnerAsync();

        // RestartAsync builds a new provider on the same folder and runs initialization again, so
        // the checks below show it kept the saved name and owner and did not seed a second set of
        // roles.
        await app.RestartAsync();
        Assert.Equal("Boutique Lina", (await app.Get<SettingsService>().GetAsync()).ShopName);
        Assert.True(await app.Get<AuthService>().HasOwnerAsync());
        Assert.Equal(3, (await app.Get<AuthService>().ListRolesAsync()).Count);
        Assert.Empty(app.Get<BackupService>().List());
    }

    [Fact]
    public async Task TrialRunsThirtyDaysAndCatchesAClockSetBack()
    {
        await using var app = await TestApp.StartAsync();
        var license = app.Get<LicenseService>();
        var check = await license.CheckAsync();
        Assert.True(check.IsValid);
        Assert.Equal(LicenseService.TrialEdition, check.Data!.Edition);
        // Right after the trial starts on the test clock, DaysLeft is expected to report 29 for
        // the thirty-day trial.
        Assert.Equal(29, check.DaysLeft(app.Clock.GetLocalNow().DateTime));

        app.Clock.Advance(TimeSpan.FromDays(10));
        Assert.True((await license.CheckAsync()).IsValid);
        // The clock goes forward 10 days and then back 3, to a time earlier than one the previous
        // check already saw, and that is reported as tampering.
        app.Clock.Advance(TimeSpan.FromDays(-3));
        Assert.Equal(LicenseStatus.ClockTampered, (await license.CheckAsync()).Status);

        // Net position is 10 − 3 + 33 = 40 days after the start, past the thirty-day trial.
        app.Clock.Advance(TimeSpan.FromDays(33));
        var expired = await license.CheckAsync();
        Assert.Equal(LicenseStatus.TrialExpired, expired.Status);
        Assert.False(expired.IsValid);
    }

    [Fact]
    public async Task ImportRefusesAGarbledOrUnsignedLicenceFile()
    {
        await using var app = await TestApp.StartAsync();
        var license = app.Get<LicenseService>();
        var file = Path.Combine(app.Dir, "x.modaclic");
        // A readable payload that claims a lifetime licence, so only the missing or unmatched
        // signature can cause the rejections below.
        var json = Convert.ToBase64String("{\"ShopName\":\"X\",\"Kind\":\"License\",\"IsLifetime\":true}"u8.ToArray());
        // Two bad files: free text with no payload/signature shape, and the payload with a
        // signature part that was never produced by signing it.
        foreach (var content in new[] { "n'importe quoi", json + "." + Convert.ToBase64String(new byte[64]) })
        {
            await File.WriteAllTextAsync(file, content);
            await Assert.ThrowsAsync<BusinessException>(() => license.ImportAsync(file));
        }
        // A refused import must not leave a licence file where the service reads it.
        Assert.False(File.Exists(app.Get<AppPaths>().LicensePath));
        // Validate called directly: a payload with no signature part is Invalid, while no content
        // at all is Missing.
        Assert.Equal(LicenseStatus.Invalid, LicenseCodec.Validate(json, license.MachineCode, DateTime.UtcNow, null, [], license.PublicKeyPem).Status);
        Assert.Equal(LicenseStatus.Missing, LicenseCodec.Validate(null, license.MachineCode, DateTime.UtcNow, null, [], license.PublicKeyPem).Status);
    }

    [Fact]
    public async Task OwnerSignsInAndFiveWrongPasswordsLockTheAccount()
    {
        await using var app = await TestApp.StartAsync();
        var auth = app.Get<AuthService>();
        var owner = await app.OwnerAsync();
        Assert.True(owner.IsOwner);
        Assert.Same(owner, app.Get<UserSession>().Current);
        // Only one owner may exist, so a second creation is refused.
        await Assert.ThrowsAsync<BusinessException>(() => auth.CreateOwnerAsync("autre", null, "secret"));
        auth.Logout();
        Assert.Null(app.Get<UserSession>().Current);

        for (var i = 0; i < AuthService.MaxFailedLogins; i++)
            await Assert.ThrowsAsync<BusinessException>(() => auth.LoginAsync("patron", "faux"));
        // After MaxFailedLogins wrong attempts, even the right password is refused with a lock
        // message.
        var locked = await Assert.ThrowsAsync<BusinessException>(() => auth.LoginAsync("patron", "secret"));
        Assert.Contains("bloqué", locked.Message);

        // Two minutes on, the lock has lapsed and the same credentials sign in.
        app.Clock.Advance(TimeSpan.FromMinutes(2));
        Assert.Equal("patron", (await auth.LoginAsync("patron", "secret")).Username);
    }
}
