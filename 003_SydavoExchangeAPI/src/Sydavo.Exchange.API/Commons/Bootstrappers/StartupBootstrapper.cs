/*
 * Wires up the API at startup in two phases. AddSydavo registers services and also builds the
 * global logger from the same AppSettings bound from configuration. UseSydavo builds the request
 * pipeline and then may seed the identity database. IsSeed decides from the command-line arguments
 * whether seeding runs.
 */
using Sydavo.ApplicationSertvices.Commons;
using Sydavo.Dtos.Commons;
using Sydavo.Exchange.API.Commons.Identitis;
using Sydavo.Exchange.API.Extensions;
using Sydavo.ExternalServices.Commons;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.UserInfos;
using Serilog;

namespace Sydavo.Exchange.API.Commons.Bootstrappers;

public static class StartupBootstrapper
{
    public static IServiceCollection AddSydavo(this IServiceCollection services,
        IConfiguration configuration,
        ConfigureHostBuilder host)
    {
        //Config AppSettings
        services.Configure<AppSettings>(configuration);
        // Binds a separate instance here, because values registered through services.Configure are
        // only read later, when the options are resolved from the container.
        var appSettings = configuration.Get<AppSettings>();

        //Config logs
        host.ConfigureLogs(appSettings.LoggerOptions);

        //Config Auth Service
        services.AddAAA(configuration);

        // Config application service
        services.AddApplicationServices();

        //Config exteral service
        services.AddExternalServices(appSettings);

        //Config distributed
        services.AddDistributedCaches(configuration);

        services.AddHealthChecks();
        services.AddCors(options =>
        {
            options.AddPolicy("CorsPolicy", builder =>
                                            {
                                                builder.AllowAnyOrigin()
                                                       .AllowAnyMethod()
                                                       .AllowAnyHeader();
                                            });
        });

        //Context user
        services.AddApplicationContext();

        // MVC
        services.AddControllers();

        //Swagger
        services.AddEndpointsApiExplorer();
        services.AddSydavoSwagger(appSettings.ApiConfiguration);


        return services;
    }

    public static WebApplication UseSydavo(this WebApplication app, IConfiguration configuration,
        bool isSeed = false)
    {
        var appSettings = configuration.Get<AppSettings>();

        app.UseRedisInformation();

        // The Swagger UI is served only in the Development and Staging environments.
        if (app.Environment.IsDevelopment() || app.Environment.IsStaging())
        {
            app.UseSydavoSwagger(appSettings.ApiConfiguration);
        }

        app.UseCors("CorsPolicy");

        // Middleware added earlier wraps everything added after it. This response middleware
        // therefore surrounds the health endpoint, routing, auth and controllers.
        app.UseAPIResponseMiddleware();

        app.UseHealthChecks("/health");

        app.UseRouting();

        // Runs after routing and before authentication. Authentication must come before
        // authorization so the user is known when policies are checked.
        app.UseIdentityServer();

        app.UseAuthentication();
        app.UseAuthorization();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });

        // Seeding runs synchronously while the pipeline is being built, before UseSydavo returns.
        SeedSydavo(configuration, isSeed);
        return app;
    }

    public static bool IsSeed(params string[] args)
    {
        // Needs an exact, case-sensitive "/seed" argument; a variant such as "--seed" or "/SEED"
        // does not turn seeding on.
        return args.Contains("/seed");
    }

    public static void SeedSydavo(this IConfiguration configuration, bool seed = false)
    {
        if (seed)
        {
            // Setting SourceContext to this class name lets level overrides keyed on that name
            // apply to these messages.
            var logger = Log.ForContext("SourceContext", "Sydavo.Exchange.API.Commons.Bootstrappers.StartupBootstrapper");
            logger.Information("Seeding database...");
            var connectionString = configuration.GetConnectionString("IdentityConnection");
            SeedData.EnsureSeedData(connectionString);
            logger.Information("Done seeding database.");

            // CloseAndFlush disposes the global logger and replaces it with a silent one, so any
            // later writes through Log are dropped.
            Log.CloseAndFlush();
        }
    }
}
