/*
 * Builds the global Serilog logger from a LoggerOptions object and connects it to the host.
 * Enrichers and a global minimum level are set first. Each sink (debug output, rolling file,
 * console, Elasticsearch) is then added only when its ActiveMode flag is on, and each may carry
 * its own minimum level. Per-source level overrides come last. A helper fills in missing
 * Elasticsearch defaults on the options and builds the sink address.
 */
using Sydavo.Dtos.Commons;
using Serilog;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Formatting.Compact;
using Serilog.Formatting.Json;
using Serilog.Sinks.Elasticsearch;

namespace Sydavo.Exchange.API.Commons.Bootstrappers;

public static class LoggerBootstrapper
{
    public static void ConfigureLogs(this ConfigureHostBuilder host, LoggerOptions options)
    {
        var logger = new LoggerConfiguration()
                     .Enrich.FromLogContext()
                     .Enrich.WithClientIp()
                     .Enrich.WithClientAgent()
                     .Enrich.WithEnvironmentName()
                     .Enrich.WithEnvironmentUserName();

        // Any value without its own branch falls to Information, including Information itself.
        // This level is the floor for every sink, so a sink's own minimum can only filter further
        // and never lets through events below it.
        logger = options.MinimumLevel switch
        {
            LogEventLevel.Verbose     => logger.MinimumLevel.Verbose(),
            LogEventLevel.Debug       => logger.MinimumLevel.Debug(),
            LogEventLevel.Warning     => logger.MinimumLevel.Warning(),
            LogEventLevel.Error       => logger.MinimumLevel.Error(),
            LogEventLevel.Fatal       => logger.MinimumLevel.Fatal(),
            _                         => logger.MinimumLevel.Information(),
        };

        if (options.WithExceptionDetails)
            logger = logger.Enrich.WithExceptionDetails();

        if (options.DebugOptions.ActiveMode)
        {
            logger = options.DebugOptions.MinimumLevel != null
                ? logger.WriteTo
                        .Debug(options.DebugOptions.MinimumLevel.Value)
                : logger.WriteTo
                        .Debug();
        }

        if (options.FileOptions.ActiveMode)
        {
            // Files roll daily and at most 31 are kept, about a month of history. Path serves as
            // the base name that Serilog stamps with each day's date.
            logger = options.FileOptions.MinimumLevel != null
                ? logger.WriteTo
                        .File(new CompactJsonFormatter(),
                            options.FileOptions.Path,
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 31,
                            restrictedToMinimumLevel: options.FileOptions.MinimumLevel.Value)
                : logger.WriteTo
                        .File(new CompactJsonFormatter(),
                            options.FileOptions.Path,
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 31);
        }

        if (options.ConsoleOptions.ActiveMode)
        {
            logger = options.ConsoleOptions.MinimumLevel != null
                ? logger.WriteTo
                        .Console(options.ConsoleOptions.MinimumLevel.Value)
                : logger.WriteTo
                        .Console();
        }

        if (options.ElasticOptions.ActiveMode)
        {
            logger = options.ElasticOptions.MinimumLevel != null
                ? logger.WriteTo
                        .Elasticsearch(ConfigureELS(options.ElasticOptions, options.ElasticOptions.MinimumLevel))
                : logger.WriteTo
                        .Elasticsearch(ConfigureELS(options.ElasticOptions));
        }

        // Each override sets a separate minimum level for events whose SourceContext starts with
        // Source. A null or empty list leaves the global level in force for all sources.
        if (options.Overrides != null && options.Overrides.Any())
        {
            foreach (var over in options.Overrides)
            {
                logger = logger.MinimumLevel
                               .Override(over.Source, over.MinimumLevel);
            }
        }

        // Assigning Log.Logger makes the logger reachable through the static Log class. UseSerilog
        // with no arguments then routes the host's ILogger output to that static logger.
        Log.Logger = logger.CreateLogger();
        host.UseSerilog();
    }

    /// <summary>
    /// Lets callers pass only a uri and an optional file path. The full option set is built by
    /// LoggerOptions.CreateDefault and then goes through the same path as above.
    /// </summary>
    public static void ConfigureLogs(this ConfigureHostBuilder host, string uri, string? filePath = null)
    {
        var option = LoggerOptions.CreateDefault(uri, filePath);
        host.ConfigureLogs(option);
    }

    /// <summary>
    /// Writes back into the given ElasticOptions: a missing IndexFormat and a missing Username are
    /// filled in there, so later reads of the same options see the filled values.
    /// </summary>
    private static ElasticsearchSinkOptions ConfigureELS(ElasticOptions options, LogEventLevel? minimum = null)
    {
        if (options.ActiveMode && string.IsNullOrWhiteSpace(options.IndexFormat))
        {
            options.IndexFormat = ElasticOptions.DefaultIndexFormat();
        }
        var addUserNameAndPass = options.Connection.Uri;

        if (!string.IsNullOrWhiteSpace(options.Connection.Password) && string.IsNullOrWhiteSpace(options.Connection.Username))
        {
            options.Connection.Username = "elastic";
        }

        if (!string.IsNullOrWhiteSpace(options.Connection.Password))
        {
            addUserNameAndPass = addUserNameAndPass.Replace("://", $"://{options.Connection.Username}:{options.Connection.Password}@");
        }

        // MinimumLogEventLevel is set only when a level was passed; otherwise the sink keeps its
        // own default.
        return minimum != null
            ? new ElasticsearchSinkOptions(new Uri(addUserNameAndPass))
            {
                AutoRegisterTemplate = options.AutoRegisterTemplate,
                AutoRegisterTemplateVersion = AutoRegisterTemplateVersion.ESv7,
                IndexFormat = options.IndexFormat,
                MinimumLogEventLevel = minimum
            }
            : new ElasticsearchSinkOptions(new Uri(addUserNameAndPass))
            {
                AutoRegisterTemplate = options.AutoRegisterTemplate,
                AutoRegisterTemplateVersion = AutoRegisterTemplateVersion.ESv7,
                IndexFormat = options.IndexFormat
            };
    }
}
