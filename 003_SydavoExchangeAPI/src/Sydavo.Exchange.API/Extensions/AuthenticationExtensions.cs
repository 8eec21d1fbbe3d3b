/*
 * Sets up sign-in and tokens in one call. A PostgreSQL-backed ApplicationDbContext stores ASP.NET
 * Identity users, and IdentityServer issues tokens for clients and resources read from the
 * "IdentityServer" settings section. JwtBearer then validates incoming tokens against the same
 * issuer, audiences and signing keys, taking those keys from the IValidationKeysStore that
 * AddIdentityServer registers.
 */
using IdentityServer4.Models;
using IdentityServer4.Stores;
using Sydavo.Domains.Accounts;
using Sydavo.Infrastructures.Commons;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace Sydavo.Exchange.API.Extensions;

public static class AuthenticationExtensions
{
    /// <summary>
    /// Authentication, authorization and accounting: the database, ASP.NET Identity, IdentityServer
    /// (clients and resources from settings) and the JwtBearer that validates its tokens.
    /// </summary>
    public static IServiceCollection AddAAA(this IServiceCollection services, IConfiguration configuration)
    {
        // The connection string "DefaultConnection" must exist; this context is also the Identity
        // store.
        services.AddDbContext<ApplicationDbContext>(options =>
            options.UseNpgsql(configuration.GetConnectionString("DefaultConnection")));

        services.AddIdentity<SydavoUser, IdentityRole<Guid>>()
                .AddEntityFrameworkStores<ApplicationDbContext>()
                .AddDefaultTokenProviders();

        var identityServer = configuration.GetSection("IdentityServer");
        // A missing Clients, ApiResources or IdentityResources section yields an empty list, not
        // null.
        var clients = identityServer.GetSection("Clients").Get<List<Client>>() ?? new();
        // Settings hold plain secrets, but IdentityServer compares hashed values, so each secret
        // is replaced by its SHA-256 hash before registration.
        foreach (var client in clients)
            client.ClientSecrets = client.ClientSecrets.Select(c => new Secret(c.Value.Sha256())).ToList();
        var apiResources = identityServer.GetSection("ApiResources").Get<List<ApiResource>>() ?? new();

        services.AddIdentityServer(options => options.IssuerUri = identityServer["IssuerUri"])
                .AddDeveloperSigningCredential()
                .AddInMemoryIdentityResources(identityServer.GetSection("IdentityResources").Get<List<IdentityResource>>() ?? new())
                .AddInMemoryApiResources(apiResources)
                .AddInMemoryClients(clients)
                .AddAspNetIdentity<SydavoUser>();

        // The API's own bearer tokens, checked against IdentityServer's key and issuer.
        services.AddAuthentication(options =>
                {
                    // AddIdentity makes cookie schemes the defaults; setting all three here makes
                    // bearer tokens authenticate and challenge requests instead.
                    options.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
                    options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                    options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
                })
                .AddJwtBearer();
        // The options are configured separately so that the key store can be injected; the
        // delegate runs when the options are first built.
        services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
                .Configure<IValidationKeysStore>((options, keys) =>
                {
                    options.RequireHttpsMetadata = false;
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidIssuer = identityServer["IssuerUri"],
                        ValidAudiences = apiResources.Select(c => c.Name),
                        IssuerSigningKeys = keys.GetValidationKeysAsync().GetAwaiter().GetResult().Select(c => c.Key)
                    };
                });

        return services;
    }
}
