// Stand-in for StackExchange.Redis.Extensions.AspNetCore (not served here): UseRedisInformation,
// a middleware that answers GET /redis/info with the Redis server's INFO, read through the
// IRedisDatabase that the application registers.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis.Extensions.Core.Abstractions;

namespace Microsoft.AspNetCore.Builder;

public static class RedisInformationMiddleware
{
    public static IApplicationBuilder UseRedisInformation(this IApplicationBuilder app)
        => app.Map("/redis/info", info => info.Run(async context =>
        {
            var database = context.RequestServices.GetRequiredService<IRedisDatabase>();
            await context.Response.WriteAsJsonAsync(await database.GetInfoAsync());
        }));
}
