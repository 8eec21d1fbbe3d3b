// Stand-in for StackExchange.Redis.Extensions.Newtonsoft (not served here): an ISerializer of
// StackExchange.Redis.Extensions.Core on Newtonsoft.Json, UTF-8 JSON bytes.
using System.Text;
using Newtonsoft.Json;
using StackExchange.Redis.Extensions.Core;

namespace StackExchange.Redis.Extensions.Newtonsoft;

public class NewtonsoftSerializer : ISerializer
{
    private readonly JsonSerializerSettings _settings;

    public NewtonsoftSerializer(JsonSerializerSettings? settings = null) => _settings = settings ?? new JsonSerializerSettings();

    public byte[] Serialize<T>(T? item) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item, _settings));

    public T Deserialize<T>(byte[] serializedObject)
        => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(serializedObject), _settings)!;
}
