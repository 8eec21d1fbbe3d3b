/*
 * Serves a signed-in user's cryptocurrency deposit requests over HTTP. Users can list them a page
 * at a time, fetch one by id and create one, and an admin can verify a pending one. Each action
 * builds a filter expression over the deposit entity and passes it to the injected deposit
 * service, which does all querying and saving. User reads are limited to the caller's own records
 * that are not soft-deleted. Results are mapped with ToUserModel before they are returned.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.TransactionRequests.CryptocurrencyTransfers;

[Route("api/v2/requests/cryptocurrencies/deposit")]
[ApiController]
[Authorize]
[ApiExplorerSettings(GroupName = "Requests_Cryptocurrency_Deposit")]
public class DepositCryptocurrencyTransactionRequestController : SydavoBaseController
{
    private readonly IDepositCryptocurrencyTransactionRequestService _depositTransactionRequestService;

    public DepositCryptocurrencyTransactionRequestController(
        IApplicationContextFactory applicationContextFactory,
        ILogger<DepositCryptocurrencyTransactionRequestController> logger,
        IDepositCryptocurrencyTransactionRequestService depositTransactionRequestService)
        : base(applicationContextFactory, logger)
        => _depositTransactionRequestService = depositTransactionRequestService;

    [HttpGet("{pageSize}/{pageNumber}")]
    public async Task<IEnumerable<GetCryptocurrencyTransactionRequestResultDto>> GetAsync(int pageSize = 20, int pageNumber = 1
        , CancellationToken cancellationToken = default)
    {
        // The caller must be signed in before any filter is built, so the query is only run with a
        // signed-in user's id.
        if (ApplicationContext?.UserInfo == null)
        {
            throw new UnauthorizedException(ResponseMessageId.LoginRequired);
        }

        var userId = ApplicationContext?.UserInfo?.Id;
        // Newest deposits come first by creation time, and the paging values go to the service
        // unchanged.
        var deposits = await _depositTransactionRequestService.GetSortedListDESCAsync(c => c.CreatedDateTime,
            c => c.TransactionRequest.UserId == userId && !c.IsDeleted, pageSize, pageNumber, cancellationToken);

        // If the service returns null, the action throws NotFoundException; otherwise the list is
        // mapped and returned even when it is empty.
        return deposits is null ? throw new NotFoundException("تراکنشی یافت نشد...") : deposits.ToUserModel();
    }

    [HttpGet]
    public async Task<GetCryptocurrencyTransactionRequestResultDto> GetAsync(Guid id
        , CancellationToken cancellationToken = default)
    {
        var userId = GetUserId();
        // The id is checked together with the owner and the deletion flag, so another user's
        // deposit id throws NotFoundException just like an unknown id.
        var deposit = await _depositTransactionRequestService.GetAsync(
            c => c.TransactionRequest.UserId == userId && !c.IsDeleted && c.Id == id, cancellationToken);

        return deposit is null ? throw new NotFoundException("تراکنشی یافت نشد...") : deposit.ToUserModel();
    }

    [HttpPost]
    public async Task<Guid> DepositAsync([FromBody] DepositCryptocurrencyDto model
        , CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
        {
            throw new UnauthorizedException(ResponseMessageId.LoginRequired);
        }

        var userId = ApplicationContext?.UserInfo?.Id;
        // The owner is set from the signed-in context before the model reaches the service.
        model.SetUserId(userId.Value);

        return await _depositTransactionRequestService.DepositAsync(model, cancellationToken);
    }

    [HttpPatch("verify/{id}")]
    [Authorize(Roles = "Admin")]
    public async Task VerifyAsync(Guid id, Guid userId, CancellationToken cancellationToken)
    {
        // Only a Pending, non-deleted deposit belonging to the given user matches, so an
        // already-processed request throws NotFoundException.
        var deposit = await _depositTransactionRequestService.GetAsync(c =>
                c.Id == id && c.TransactionRequest.UserId == userId && !c.IsDeleted &&
                c.CryptocurrencyTransactionState == Pakages.Enums.CryptoTransactionState.Pending,
            c => c.UserCryptocurrencyWallet, cancellationToken);

        if (deposit is null)
        {
            throw new NotFoundException("تراکنشی برای تایید وجود ندارد!!!");
        }

        // Verify runs on the loaded entity, and the following UpdateAsync call hands it back to
        // the service for saving.
        deposit.Verify();
        await _depositTransactionRequestService.UpdateAsync(deposit, cancellationToken);
    }

}
