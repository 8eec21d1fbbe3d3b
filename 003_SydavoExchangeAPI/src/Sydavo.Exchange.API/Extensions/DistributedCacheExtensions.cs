/*
 * Registers a Redis connection for dependency injection. Settings come from the "Redis" section,
 * and every client shares one Newtonsoft.Json serializer. The default IRedisDatabase is exposed as
 * a singleton.
 */
using StackExchange.Redis.Extensions.Core;
using StackExchange.Redis.Extensions.Core.Abstractions;
using StackExchange.Redis.Extensions.Core.Configuration;
using StackExchange.Redis.Extensions.Core.Implementations;
using StackExchange.Redis.Extensions.Newtonsoft;

namespace Sydavo.Exchange.API.Extensions;

public static class DistributedCacheExtensions
{
    /// <summary>
    /// IRedisDatabase on the Redis server that the "Redis" settings name, with a Newtonsoft.Json serializer.
    /// </summary>
    public static IServiceCollection AddDistributedCaches(this IServiceCollection services, IConfiguration configuration)
    {
        // If the section is missing, a default RedisConfiguration is used instead of null.
        var redisConfiguration = configuration.GetSection("Redis").Get<RedisConfiguration>() ?? new RedisConfiguration();

        services.AddSingleton<ISerializer, NewtonsoftSerializer>();
        // The factory is built on its first resolve, when the logger factory and serializer are
        // available.
        services.AddSingleton<IRedisClientFactory>(provider => new RedisClientFactory(
            new[] { redisConfiguration },
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<ISerializer>()));
        services.AddSingleton(provider => provider.GetRequiredService<IRedisClientFactory>().GetDefaultRedisDatabase());

        return services;
    }
}
