/*
 * Serilog settings with an on/off switch and an optional level for each sink (debug, file,
 * console, Elastic), plus level overrides per source.
 */
using Serilog.Events;

namespace Sydavo.Dtos.Commons;

public class LoggerOptions
{
    public LogEventLevel MinimumLevel { get; set; } = LogEventLevel.Information;

    public bool WithExceptionDetails { get; set; }

    public DebugOptions DebugOptions { get; set; } = new();

    public FileOptions FileOptions { get; set; } = new();

    /// <summary>
    /// Console is the only sink active by default; the debug, file and Elastic sinks start with
    /// ActiveMode false.
    /// </summary>
    public ConsoleOptions ConsoleOptions { get; set; } = new() { ActiveMode = true };

    public ElasticOptions ElasticOptions { get; set; } = new();

    public List<LogOverride>? Overrides { get; set; }

    /// <summary>
    /// Property initializers run before this object initializer, so console output stays on. File
    /// output is active only when a path is given. With no path, Path becomes an empty string
    /// instead of the class default.
    /// </summary>
    public static LoggerOptions CreateDefault(string uri, string? filePath = null) => new()
    {
        FileOptions = new() { ActiveMode = filePath != null, Path = filePath ?? "" },
        ElasticOptions = new() { ActiveMode = true, Connection = new() { Uri = uri } }
    };
}

public class LogSinkOptions
{
    public bool ActiveMode { get; set; }

    public LogEventLevel? MinimumLevel { get; set; }
}

public class DebugOptions : LogSinkOptions { }

public class ConsoleOptions : LogSinkOptions { }

/// <summary>
/// Inside this namespace the name resolves to this class, not to System.IO.FileOptions.
/// </summary>
public class FileOptions : LogSinkOptions
{
    public string Path { get; set; } = "logs/log-.json";
}

public class ElasticOptions : LogSinkOptions
{
    public string? IndexFormat { get; set; }

    public bool AutoRegisterTemplate { get; set; } = true;

    public ElasticConnection Connection { get; set; } = new();

    /// <summary>
    /// The format {0:yyyy.MM} renders its argument as the four-digit year, a dot, and the two-digit
    /// month.
    /// </summary>
    public static string DefaultIndexFormat() => "sydavo-logs-{0:yyyy.MM}";
}

public class ElasticConnection
{
    public string Uri { get; set; } = "http://localhost:9200";

    public string? Username { get; set; }

    public string? Password { get; set; }
}

public class LogOverride
{
    public string Source { get; set; }

    public LogEventLevel MinimumLevel { get; set; }
}
