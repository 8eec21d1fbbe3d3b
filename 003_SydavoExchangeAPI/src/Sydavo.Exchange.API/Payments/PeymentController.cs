/*
 * Handles the payment gateway's return call. It finds the stored bank transaction whose parameters
 * hold the returned token. It then sends verification to the buy-request service or the
 * currency-deposit service, depending on the transaction kind, and redirects the browser to the
 * address that service returns. An unknown token is logged and rejected as a bad request.
 */
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Sydavo.Exchange.API.Payments;

[Route("api/v2/payments")]
[ApiController]
[Authorize]
public class PeymentController : SydavoBaseController
{
    private readonly IBuyTransactionRequestService _buyTransactionRequestService;
    private readonly IBankTransactionService _bankTransactionService;
    private readonly IDepositCurrencyTransactionRequestService _depositCurrencyTransactionRequestService;


    public PeymentController(
        IApplicationContextFactory applicationContextFactory,
        ILogger<PeymentController> logger,
        IBuyTransactionRequestService buyTransactionRequestService,
        IBankTransactionService bankTransactionService,
        IDepositCurrencyTransactionRequestService depositCurrencyTransactionRequestService) : base(applicationContextFactory, logger)
    {
        _buyTransactionRequestService = buyTransactionRequestService;
        _bankTransactionService = bankTransactionService;
        _depositCurrencyTransactionRequestService = depositCurrencyTransactionRequestService;
    }
    
    /// <summary>
    /// AllowAnonymous lifts the class-level Authorize for this action, so the request is accepted
    /// without a signed-in user; the token in the query string is the only link to a stored
    /// transaction.
    /// </summary>
    [HttpGet("callback")]
    [AllowAnonymous]
    public async Task<IActionResult> Callback(string token, string payment_status, CancellationToken cancellationToken) 
    {
        // The match is on a parameter entry whose key is exactly "Token" and whose value equals
        // the query token.
        var bankTransaction = await _bankTransactionService.GetAsync(c => c.Parameters.Any(d => d.Key == "Token" && d.Value == token), c => c.Parameters, cancellationToken);

        if (bankTransaction == null)
        {
            _logger.LogError("Token: {Token} not stored.", token);
            throw new BadRequestException("توکن ذخیره نشده است...");
        }

        // Any transaction that is not a buy is treated as a currency deposit. Both services get
        // the raw token and payment_status and return the redirect target.
        var result = bankTransaction.IsBuyTransaction()
            ? await _buyTransactionRequestService.PaymentVerificationAsync(bankTransaction, token, payment_status, cancellationToken)
            : await _depositCurrencyTransactionRequestService.PaymentVerificationAsync(bankTransaction, token, payment_status, cancellationToken);

        return Redirect(result);
    }   
}
