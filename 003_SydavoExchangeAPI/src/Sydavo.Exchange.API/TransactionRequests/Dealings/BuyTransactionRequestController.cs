/*
 * Serves an authenticated HTTP API for a user's buy requests. It offers paged and single lookups,
 * creation in step 1, a choice of step-2 payment route, and recording a crypto transaction id.
 * Each action takes the caller's id from the application context and either filters queries by it
 * or sets it on the DTO, then hands the work to the injected buy request service. Step 1 returns a
 * Guid, while the step-2 and verify routes take a request id in the URL. The card-funded step-2
 * routes return payment request details, and the internal-wallet routes redirect to a URI supplied
 * by the service.
 */
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.TransactionRequests.Dealings;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.TransactionRequests.Dealings;

[Route("api/v2/requests/buy")]
[ApiController]
[Authorize]
[ApiExplorerSettings(GroupName = "Requests_Dealings_Buy")]
public class BuyTransactionRequestController : SydavoBaseController
{
    private readonly IBuyTransactionRequestService _buyTransactionRequestService;
    public BuyTransactionRequestController(
        IApplicationContextFactory applicationContextFactory,
        ILogger<BuyTransactionRequestController> logger,
        IBuyTransactionRequestService buyTransactionRequestService) : base(applicationContextFactory, logger)
    {
        _buyTransactionRequestService = buyTransactionRequestService;
    }

    [HttpGet("{pageSize}/{pageNumber}")]
    public async Task<IEnumerable<GetDealingTransactionRequestResultDto>> GetAsync(int pageSize = 20, int pageNumber = 1, CancellationToken cancellationToken = default)
    {
        var userId = GetUserId();

        // Sorts newest first by CreatedDateTime and keeps only non-deleted requests whose parent
        // transaction request belongs to the caller, then takes the page named by the two route
        // values.
        var requestDomains = await _buyTransactionRequestService.GetSortedListDESCAsync(
            d => d.CreatedDateTime,
            c => c.TransactionRequest.UserId == userId && !c.IsDeleted,
            pageSize, pageNumber, cancellationToken);


        // NotFoundException is thrown only when the service or the mapper yields null; a non-null
        // empty list is passed to the mapper instead.
        return requestDomains?.ToUserModel() ?? throw new NotFoundException("تراکنشی یافت نشد...");
    }

    /// <summary>
    /// With no route template, id binds from the query string, as in GET
    /// api/v2/requests/buy?id=&lt;guid&gt;. The owner filter makes another user's request look the
    /// same as a missing one.
    /// </summary>
    [HttpGet]
    public async Task<GetDealingTransactionRequestResultDto> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var userId = GetUserId();

        var domain = await _buyTransactionRequestService.GetAsync(
                    c => c.TransactionRequest.UserId == userId && !c.IsDeleted && c.Id == id, cancellationToken);

        return domain?.ToUserModel() ?? throw new NotFoundException("تراکنشی یافت نشد...");
    }

    [HttpPost("step1")]
    public async Task<Guid> Step1Async([FromBody] BuyRequestStep1Dto model, CancellationToken cancellationToken)
    {
        var userId = GetUserId();

        // The owner comes from the authenticated context and is set on the DTO before the service
        // sees it.
        model.SetUserId(userId);

        var result = await _buyTransactionRequestService.BuyRequestStep1Async(model, cancellationToken);

        return result;
    }

    #region Step2

    [HttpPut("step2/{id}/creditcard/digiexwallet")]
    public async Task<GetPaymentRequestResultDto> Step2CreditSydavoAsync(
        Guid id,
        [FromBody] CreditCardToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        // Reads the context directly rather than calling GetUserId, and throws
        // UnauthorizedException when the context, the user info or the id is null.
        var userId = ApplicationContext?.UserInfo?.Id ??
                      throw new UnauthorizedException();
        model.SetUserId(userId);
        // Copies the route id onto the DTO so the service acts on the request named in the URL.
        model.SetId(id);

        var result = await _buyTransactionRequestService.BuyRequestStep2CreditSydavoAsync(model, cancellationToken);

        return result;
    }

    [HttpPut("step2/{id}/internalwallet/digiexwallet")]
    public async Task<IActionResult> Step2InternalSydavoAsync(
        Guid id, CancellationToken cancellationToken)
    {
        var userId = GetUserId();

        // This route takes no body, so an empty base DTO is created only to carry the user id and
        // the request id.
        var model = new BaseToSydavoWalletBuyRequestStep2Dto();

        model.SetUserId(userId);
        model.SetId(id);

        var uri = await _buyTransactionRequestService.BuyRequestStep2InternalSydavoAsync(model, cancellationToken);

        // Responds with a redirect to the URI the service returns rather than with a JSON result.
        return Redirect(uri);
    }


    [HttpPut("step2/{id}/creditcard/selfcryptowallet")]
    public async Task<GetPaymentRequestResultDto> Step2CreditSelfAsync(
        Guid id,
        [FromBody] CreditCardToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var userId = GetUserId();

        model.SetUserId(userId);
        model.SetId(id);

        var result = await _buyTransactionRequestService.BuyRequestStep2CreditSelfAsync(model, cancellationToken);

        return result;
    }

    [HttpPut("step2/{id}/internalwallet/selfcryptowallet")]
    public async Task<IActionResult> Step2InternalSelfAsync(
        Guid id, [FromBody] BaseToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var userId = GetUserId();

        model.SetUserId(userId);
        model.SetId(id);

        var uri = await _buyTransactionRequestService.BuyRequestStep2InternalSelfAsync(model, cancellationToken);

        return Redirect(uri);
    }

    #endregion

    #region Verify

    [HttpPut("verify/{id}/selfcryptowallet/{userId}")]
    public async Task VerifySelfCryptoWalletAsync(
         Guid id,
         Guid userId,
        VerifySelfCryptoWalletDto model, CancellationToken cancellationToken)
    {

        var currentUserId = GetUserId();

        // Ownership is checked against the authenticated user from the context, and soft-deleted
        // requests are excluded.
        var request = await _buyTransactionRequestService.GetAsync(
            c => c.TransactionRequest.UserId == currentUserId && c.Id == id && !c.IsDeleted, cancellationToken);

        if (request == null)
            throw new NotFoundException("درخواست خریدی ثبت نشده است...");

        // Only requests that pay out to an outside wallet accept a transaction id; any other
        // payment method gets ConflictException.
        if (request.CryptocurrencyPaymentMethod != Pakages.Enums.CryptocurrencyPaymentMethod.OutsideWallet)
            throw new ConflictException("نوع پرداخت این درخواست «پرداخت به کیف پول خودم» نیست...");

        // Records the txid on the loaded domain object. The change is stored only by the
        // UpdateAsync call that follows.
        request.VerifyCryptoTransaction(model.txid);

        await _buyTransactionRequestService.UpdateAsync(request, cancellationToken);
    }


    #endregion
}
