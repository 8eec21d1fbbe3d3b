// Stand-in for the Kavenegar SMS client (package "Kavenegar", not served here): only the members
// that Sydavo calls. Each message is delivered into an outbox file, one JSON line per message,
// named by the environment variable KAVENEGAR_OUTBOX (default: kavenegar-outbox.jsonl in the
// system's temp folder), so that a person or a test can read the code that was sent.
using System.Text.Json;

namespace Kavenegar;

public class SendResult
{
    public int Status { get; set; }
}

public class KavenegarApi
{
    private static readonly SemaphoreSlim Lock = new(1, 1);

    public KavenegarApi(string apiKey)
    {
    }

    private static string OutboxPath => Environment.GetEnvironmentVariable("KAVENEGAR_OUTBOX")
                                       ?? Path.Combine(Path.GetTempPath(), "kavenegar-outbox.jsonl");

    public Task<SendResult> Send(string sender, string receptor, string message)
        => DeliverAsync(sender, receptor, message, null);

    public Task<SendResult> VerifyLookup(string receptor, string token, string template)
        => DeliverAsync(null, receptor, token, template);

    private async Task<SendResult> DeliverAsync(string? sender, string receptor, string message, string? template)
    {
        var line = JsonSerializer.Serialize(new { sender, receptor, message, template, date = DateTime.Now });
        await Lock.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(OutboxPath, line + Environment.NewLine);
        }
        finally
        {
            Lock.Release();
        }
        return new SendResult { Status = 1 };
    }
}
