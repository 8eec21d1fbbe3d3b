/*
 * Registers services, builds the web app and runs its pipeline with a seed flag read from the
 * command-line arguments. Failures during build or run are logged as fatal.
 */
using System;
using Sydavo.Exchange.API.Commons.Bootstrappers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Serilog;

class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSydavo(builder.Configuration, builder.Host);

        try
        {
            var app = builder.Build();
            app.UseSydavo(builder.Configuration, StartupBootstrapper.IsSeed(args)).Run();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Host terminated unexpectedly.");
        }
        finally
        {
            // Flushes buffered Serilog events before the process exits.
            Log.CloseAndFlush();
        }
    }
}
