/*
 * Creates a buy request from a chosen cryptocurrency, its current published price and an optional
 * discount code. It rejects the request when the price the client saw is no longer the active one.
 * It fills in whichever of amount or total price was not given from the price's toman buy rate.
 * The entity is then built and handed to the base AddAsync, and its new id is returned.
 */
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Discounts;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Mappers.Loyalties;
using Sydavo.Mappers.TransactionRequests.Dealings;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;

public partial class BuyTransactionRequestService : Pakages.BaseServices.BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>,
    IBuyTransactionRequestService
{
    #region Actions
    public async Task<Guid> BuyRequestStep1Async(BuyRequestStep1Dto request, CancellationToken cancellationToken = default)
    {
        var cryptocurrency = await _cryptocurrencyService.GetAsync(c => c.Id == request.CryptocurrencyId,
            c => c.Prices.Where(c => c.IsDeleted == false && c.Published), cancellationToken) ?? throw new NotFoundException("این ارز توسط صرافی نمونه پشتیبانی نمیشود.");
        // The active price is the first non-deleted, published price among those loaded with the
        // cryptocurrency; a currency with none cannot be bought.
        var activePrice = cryptocurrency.Prices.FirstOrDefault(c => c.IsDeleted is false && c.Published) ?? throw new NotFoundException("این ارز در حال حاضر قیمت فعالی ندارد.");

        // The client sends the id of the price it was shown; if a newer price is active now, the
        // request is refused so the user never buys at a price they did not see.
        if (activePrice.Id != request.PriceHistoryId)
            throw new BadRequestException("قیمت این ارز تغییر کرده است.");

        Discount? discount = null;
        // A blank or whitespace code means no discount. A code that does not match a discount
        // gives NotFoundException, and ValidateDiscountCode checks the one that does.
        if (!string.IsNullOrWhiteSpace(request.DiscountCode))
        {
            discount = await _discountService.GetAsync(c => c.Code == request.DiscountCode, cancellationToken) ?? throw new NotFoundException(Pakages.ApiResponses.ResponseMessageId.InvalidDiscountCode);
            discount.ValidateDiscountCode();
        }

        // A positive Amount drives the total: amount 2 at a buy price of 1000 gives TotalPrice
        // 2000, and a missing buy price gives 0. Otherwise the amount is derived: TotalPrice 5000
        // at 2500 gives Amount 2, and a missing buy price makes the division null, so Amount
        // becomes 0.
        if (request.Amount > 0)
            request.TotalPrice = request.Amount * (activePrice.TomanPrice.Buy ?? 0);
        else
            request.Amount = (request.TotalPrice / activePrice.TomanPrice.Buy) ?? 0;

        var entity = request.ToEntity(cryptocurrency, activePrice, discount);

        await AddAsync(entity, cancellationToken);

        return entity.Id;
    }
    #endregion
}
