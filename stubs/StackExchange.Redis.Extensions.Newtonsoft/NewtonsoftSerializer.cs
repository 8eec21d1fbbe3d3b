// Stand-in for StackExchange.Redis.Extensions.Newtonsoft (not served here): an ISerializer of
// StackExchange.Redis.Extensions.Core on Newtonsoft.Json, UTF-8 JSON bytes.
using System.Text;
using Newtonsoft.Json;
using StackExchange.Redis.Extensions.Core;

namespace StackExchange.Redis.Extensions.Newtonsoft;

public class NewtonsoftSerializer : ISerializer
{
    public byte[] Serialize<T>(T? item) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item));

    public T Deserialize<T>(byte[] serializedObject) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(serializedObject))!;
}
