/*
 * Base for API controllers that works out the caller lazily. The first read of ApplicationContext
 * asks the factory once and caches the result for this controller instance. GetUserId turns a
 * missing or unparsable user id into an UnauthorizedException.
 */
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Mvc;

namespace Sydavo.Exchange.API.Commons.Controllers;

public abstract class SydavoBaseController : ControllerBase
{
    protected readonly ILogger _logger;
    private readonly IApplicationContextFactory _applicationContextFactory;
    private ApplicationContext? _applicationContext;

    protected SydavoBaseController(IApplicationContextFactory applicationContextFactory, ILogger logger)
    {
        _applicationContextFactory = applicationContextFactory;
        _logger = logger;
    }

    /// <summary>
    /// The user of this request, taken from the bearer token.
    /// </summary>
    protected ApplicationContext? ApplicationContext => _applicationContext ??= _applicationContextFactory.Create();

    /// <summary>
    /// UserInfo is a nullable struct, so both null-conditionals are needed; with
    /// ApiResponseMiddleware in the pipeline the exception becomes a 401 response.
    /// </summary>
    protected Guid GetUserId()
        => ApplicationContext?.UserInfo?.Id ?? throw new UnauthorizedException(ResponseMessageId.LoginRequired);
}
