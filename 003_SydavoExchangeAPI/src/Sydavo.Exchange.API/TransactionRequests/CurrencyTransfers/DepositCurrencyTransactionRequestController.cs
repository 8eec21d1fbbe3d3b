/*
 * Serves HTTP endpoints for the signed-in user's currency deposit requests. There is a paged
 * listing and a lookup by id, and both return only the caller's own records that are not
 * soft-deleted, mapped to user-facing DTOs. Two creation endpoints, for credit card and direct
 * debit, stamp the caller's id onto the posted DTO. They then hand it to the injected deposit
 * service, which does the work and produces the result.
 */
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.TransactionRequests.CurrencyTransfers;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Exchange.API.TransactionRequests.CurrencyTransfers
{
    /// <summary>
    /// The Authorize attribute means every action here needs an authenticated request before it
    /// runs.
    /// </summary>
    [Route("api/v2/requests/currencies/deposit")]
    [ApiController]
    [Authorize]
    [ApiExplorerSettings(GroupName = "Requests_Currency_Deposit")]
    public class DepositCurrencyTransactionRequestController : SydavoBaseController
    {
        private readonly IDepositCurrencyTransactionRequestService _depositCurrencyTransactionRequestService;

        public DepositCurrencyTransactionRequestController(
            IApplicationContextFactory applicationContextFactory,
            ILogger<DepositCurrencyTransactionRequestController> logger,
            IDepositCurrencyTransactionRequestService depositCurrencyTransactionRequestService) : base(applicationContextFactory, logger)
        {
            _depositCurrencyTransactionRequestService = depositCurrencyTransactionRequestService;
        }

        /// <summary>
        /// Both paging values are route segments. For example, GET .../deposit/20/1 asks the
        /// service for the first 20 requests, newest first by CreatedDateTime.
        /// </summary>
        [HttpGet("{pageSize}/{pageNumber}")]
        public async Task<IEnumerable<GetCurrencyTransactionRequestResultDto>> GetAsync(
            int pageSize = 20,
            int pageNumber = 1,
            CancellationToken cancellationToken = default)
        {

            var userInfo = ApplicationContext?.UserInfo;

            // Without user info in the context the call ends with Unauthorized, so the userId read
            // next belongs to an identified caller.
            if (!userInfo.HasValue)
                throw new UnauthorizedException();

            var userId = ApplicationContext?.UserInfo?.Id;

            // The predicate keeps only requests whose parent TransactionRequest belongs to the
            // caller and that are not soft-deleted.
            var result = await _depositCurrencyTransactionRequestService
                .GetSortedListDESCAsync(
                    c => c.CreatedDateTime,
                    c => c.TransactionRequest.UserId == userId
                      && !c.IsDeleted,
                    pageSize,
                    pageNumber,
                    cancellationToken);

            // Only a null result counts as not found. An empty list is not checked here and goes
            // straight to the mapper.
            if (result == null)
                throw new NotFoundException("تراکنشی یافت نشد...");

            return result.ToUserModel();

        }

        /// <summary>
        /// The route has no template, so the id is taken from the query string. It is combined with
        /// the owner filter, so a request id that belongs to another user gives not found.
        /// </summary>
        [HttpGet]
        public async Task<GetCurrencyTransactionRequestResultDto> GetAsync(
            Guid id,
            CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();

            var result = await _depositCurrencyTransactionRequestService
                .GetAsync(
                    c => c.TransactionRequest.UserId == userId
                      && !c.IsDeleted
                      && c.Id == id,
                    cancellationToken);

            if (result is null)
                throw new NotFoundException("تراکنشی یافت نشد...");

            return result.ToUserModel();

        }

        /// <summary>
        /// Creates a credit card deposit for the caller and returns whatever payment request result
        /// the service builds.
        /// </summary>
        [HttpPost]
        [Route("creditcard")]
        public async Task<GetPaymentRequestResultDto> DepositCreditCardAsync(
            [FromBody] DepositCreditCardCurrencyDto model,
            CancellationToken cancellationToken)
        {
            var userInfo = ApplicationContext?.UserInfo;

            if (!userInfo.HasValue)
                throw new UnauthorizedException();

            var userId = ApplicationContext?.UserInfo?.Id;

            // The HasValue check above guarantees user info exists. The id attached to the DTO
            // comes from the authenticated context, not from the posted body.
            model.SetUserId(userId.Value);

            var result = await _depositCurrencyTransactionRequestService.DepositCreditCardAsync(
                        model,
                        cancellationToken);

            return result;
        }

        [HttpPost]
        [Route("directdebit")]
        public async Task<Guid> DepositDirectDebitAsync(
            [FromBody] DepositDirectDebitCurrencyDto model,
            CancellationToken cancellationToken)
        {
            var userInfo = ApplicationContext?.UserInfo;

            if (!userInfo.HasValue)
                throw new UnauthorizedException();

            var userId = ApplicationContext?.UserInfo?.Id;

            model.SetUserId(userId.Value);

            var result = await _depositCurrencyTransactionRequestService.DepositDirectDebitAsync(
                        model,
                        cancellationToken);

            return result;
        }
    }
}
