/*
 * Seeds the database at startup. It builds its own configuration and a small service container,
 * ensures the schema exists, and inserts the bank list once. It then creates every user in the
 * "SeedUsers" section whose phone number is not yet taken as a user name. Each new user is created
 * through Identity's UserManager with a password, gets its roles (missing roles are created
 * first), and then gets a fiat wallet and a loyalty setting saved through the same context.
 * Identity's async calls are blocked on, so the whole method runs synchronously.
 */
using Sydavo.Domains.Accounts;
using Sydavo.Domains.Banks;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.Enums;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Sydavo.Exchange.API.Commons.Identitis;

/// <summary>
/// Binding target for one entry of the "SeedUsers" section. IdentityConfirmed sets four
/// confirmation flags of the user at once. LoyaltyLevel and FeePercent go only into the user's
/// UserLoyaltySetting.
/// </summary>
public class SeedUser
{
    public string PhoneNumber { get; set; }

    public string Password { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string? NationalCode { get; set; }

    public DateTime? BirthDate { get; set; }

    public bool IdentityConfirmed { get; set; }

    public LoyaltyLevel LoyaltyLevel { get; set; }

    public decimal FeePercent { get; set; }

    public List<string> Roles { get; set; } = new();
}

public static class SeedData
{
    /// <summary>
    /// The schema, the banks with their card prefixes and the users of the "SeedUsers" settings,
    /// each with its roles, a fiat wallet and a loyalty setting; what is there already stays.
    /// </summary>
    public static void EnsureSeedData(string connectionString)
    {
        // When the variable is unset, "Production" is used, so appsettings.Production.json is read
        // if present. Later sources override earlier ones, and environment variables are applied
        // last.
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
        var configuration = new ConfigurationBuilder()
                            .SetBasePath(AppContext.BaseDirectory)
                            .AddJsonFile("appsettings.json")
                            .AddJsonFile($"appsettings.{environment}.json", optional: true)
                            .AddEnvironmentVariables()
                            .Build();

        // This is a separate container from the web host's, and it takes the connection string
        // from the argument rather than from configuration.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDbContext<ApplicationDbContext>(options => options.UseNpgsql(connectionString));
        services.AddIdentityCore<SydavoUser>()
                .AddRoles<IdentityRole<Guid>>()
                .AddEntityFrameworkStores<ApplicationDbContext>();

        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // EnsureCreated builds the schema from the model only when the database does not exist
        // yet; an existing database is left as it is.
        context.Database.EnsureCreated();

        // All or nothing: if even one bank row exists, none of these banks are added.
        if (!context.Set<Bank>().Any())
        {
            context.Set<Bank>().AddRange(
                Bank.Create("بانک ملی", "603799"),
                Bank.Create("بانک ملت", "610433", "991975"),
                Bank.Create("بانک صادرات", "603769"),
                Bank.Create("بانک تجارت", "627353", "585983"),
                Bank.Create("بانک سامان", "621986"),
                Bank.Create("بانک پاسارگاد", "502229", "639347"),
                Bank.Create("بانک پارسیان", "622106", "627884", "639194"));
            context.SaveChanges();
        }

        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<SydavoUser>>();
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole<Guid>>>();
        // A missing section binds to null and becomes an empty list, so no users are seeded.
        foreach (var seed in configuration.GetSection("SeedUsers").Get<List<SeedUser>>() ?? new())
        {
            // The lookup is by user name, which is the phone number. An existing user is skipped
            // entirely, so its roles, wallet and loyalty setting are not reapplied.
            if (userManager.FindByNameAsync(seed.PhoneNumber).GetAwaiter().GetResult() != null)
                continue;

            var user = new SydavoUser
            {
                UserName = seed.PhoneNumber,
                PhoneNumber = seed.PhoneNumber,
                PhoneNumberConfirmed = true,
                FirstName = seed.FirstName,
                LastName = seed.LastName,
                NationalCode = seed.NationalCode,
                BirthDate = seed.BirthDate,
                ConfirmPersonalInfo = seed.IdentityConfirmed,
                ConfirmRules = seed.IdentityConfirmed,
                ConfirmDocuments = seed.IdentityConfirmed,
                AdminConfirmDocuments = seed.IdentityConfirmed
            };
            // A failed create throws with all error descriptions joined. This stops the remaining
            // seeding, while users saved earlier stay in the database.
            var result = userManager.CreateAsync(user, seed.Password).GetAwaiter().GetResult();
            if (!result.Succeeded)
                throw new InvalidOperationException(string.Join(" ", result.Errors.Select(c => c.Description)));

            foreach (var role in seed.Roles)
            {
                // Roles are created by name on first use, so the configuration can name roles that
                // do not exist yet.
                if (!roleManager.RoleExistsAsync(role).GetAwaiter().GetResult())
                    roleManager.CreateAsync(new IdentityRole<Guid>(role)).GetAwaiter().GetResult();
                userManager.AddToRoleAsync(user, role).GetAwaiter().GetResult();
            }

            // user.Id is filled in by CreateAsync. The wallet and loyalty rows are saved in a
            // separate SaveChanges, so a failure here leaves the user without them.
            context.Set<UserFiatWallet>().Add(UserFiatWallet.Create(user.Id));
            context.Set<UserLoyaltySetting>().Add(UserLoyaltySetting.Create(user.Id, seed.LoyaltyLevel, seed.FeePercent));
            context.SaveChanges();
        }
    }
}
