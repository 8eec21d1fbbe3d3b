/*
 * Builds the per-request caller identity from the HTTP user's claims. The factory is registered
 * scoped and the controller caches its result, so it runs at most once per controller.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.Pakages.UserInfos;

public struct UserInfo
{
    public Guid Id { get; init; }
}

public class ApplicationContext
{
    public UserInfo? UserInfo { get; init; }
}

public interface IApplicationContextFactory
{
    ApplicationContext Create();
}

public class ApplicationContextFactory : IApplicationContextFactory
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ApplicationContextFactory(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

    public ApplicationContext Create()
    {
        var user = _httpContextAccessor.HttpContext?.User;
        // The "sub" claim is preferred, with NameIdentifier as the fallback.
        var id = user?.FindFirstValue("sub") ?? user?.FindFirstValue(ClaimTypes.NameIdentifier);
        return new ApplicationContext
        {
            UserInfo = Guid.TryParse(id, out var userId)
                ? new UserInfo { Id = userId }
                : null
        };
    }
}

public static class ApplicationContextBootstrapper
{
    public static IServiceCollection AddApplicationContext(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddScoped<IApplicationContextFactory, ApplicationContextFactory>();
        return services;
    }
}
