using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Discounts;
using Sydavo.Contracts.ExternalServices.BankServices.Interfaces;
using Sydavo.Contracts.ExternalServices.SmsServices.Interfaces;
using Sydavo.Contracts.GeneralSettings;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.Pagers;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Contracts.TransactionRequests.Dealings.DealServices;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Contracts.Users;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.ChangeInventories;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.Orders.Dealing;
using Sydavo.Domains.PaymentTransactions;
using Sydavo.Domains.Settlements;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.ExternalServices.BankServices.JibitModels.Requests;
using Sydavo.Dtos.ExternalServices.BankServices.ZibalModels.Requests;
using Sydavo.Dtos.ExternalServices.SmsServices.GhasedakModels;
using Sydavo.Dtos.Orders.Dealing;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Mappers.BankTransactions;
using Sydavo.Mappers.Loyalties;
using Sydavo.Mappers.Orders.Dealing;
using Sydavo.Mappers.TransactionRequests.Dealings;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.ExternalServices.Dtos.Ipg;
using Sydavo.Pakages.ExternalServices.ExceptionTools;
using Sydavo.Pakages.Helpers;
using Sydavo.Pakages.Pagers;
using Sydavo.Pakages.Span;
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
    public async Task<Guid> DoBuyWithCryptocurrencyRequestStep1Async(BuyRequestStep1Dto request, CancellationToken cancellationToken = default)
    {
        var cryptocurrency = await _cryptocurrencyService.GetAsync(c => c.Id == request.CryptocurrencyId,
            c => c.Prices.Where(c => c.IsDeleted is false && c.Published), cancellationToken) ?? throw new NotFoundException("این ارز توسط صرافی نمونه پشتیبانی نمیشود.");
        var activePrice = cryptocurrency.Prices.FirstOrDefault(c => c.IsDeleted is false && c.Published) ?? throw new NotFoundException("این ارز در حال حاضر قیمت فعالی ندارد.");

        if (activePrice.Id != request.PriceHistoryId)
            throw new BadRequestException("قیمت این ارز تغییر کرده است.");

        Discount? discount = null;
        if (!string.IsNullOrWhiteSpace(request.DiscountCode))
        {
            discount = await _discountService.GetAsync(c => c.Code == request.DiscountCode, cancellationToken) ?? throw new NotFoundException(Pakages.ApiResponses.ResponseMessageId.InvalidDiscountCode);
            discount.ValidateDiscountCode();
        }

        if (request.Amount > 0)
            request.TotalPrice = request.Amount * (activePrice.TomanPrice.Buy ?? 0);
        else
            request.Amount = (request.TotalPrice / activePrice.TomanPrice.Buy) ?? 0;

        var entity = request.ToEntity(cryptocurrency, activePrice, discount);

        await AddAsync(entity, cancellationToken);

        return entity.Id;
    }

    public async Task<GetPaymentRequestResultDto> DoBuyWithCreditCardRequestStep2Async(CreditCardToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken = default)
    {
        var buyTransactionRequest = await GetAsync(c => c.Id == model.BuyTransactionRequestId && c.UserId == _userService.UserId, cancellationToken) ?? throw new NotFoundException();
        
        var user = await _userService.GetAsync(c => c.Id == _userService.UserId, cancellationToken);

        var userLoyaltySetting = user.LoyaltySetting;

        userLoyaltySetting.ValidateUserForDoOrder(null, model.Loyalty, userLoyaltySetting.LoyaltySubscriptionName);

        var userBankAccount = await _userBankAccountService.GetAsync(c => c.Id == model.UserBankAccountId && c.UserId == _userService.UserId, cancellationToken);

        userLoyaltySetting.CalculateDealDecreaseCashTomanBalance(buyTransactionRequest, user);


        var bankTransaction = new BankTransaction();

        if (user.ApplicationUserLevel.UserCanDoAutoMatic)
        {
            var wallet = await _cryptocurrencyWalletService.GetAsync(cancellationToken);
            if (wallet.Balance >= buyTransactionRequest.TotalPrice)
            {
                wallet.Balance -= buyTransactionRequest.TotalPrice;

                await _cryptocurrencyWalletService.UpdateAsync(wallet, cancellationToken);

                bankTransaction = model.ToEntity(buyTransactionRequest, user, userBankAccount, userLoyaltySetting, BankTransactionStatus.PaymentProcessDit, BuyOrderStatus.CompletedAutomatically);

                await _bankTransactionService.AddAsync(bankTransaction, cancellationToken);

                await CompleteProcessAsync(bankTransaction, cancellationToken);

                return new()
                {
                    TraceNumber = bankTransaction.TrackNumber,
                    TransactionRequestId = buyTransactionRequest.Id,
                    TransactionResultId = User.ResponseMessages.TraceNumber.Id,
                    BankAccount = userBankAccount.BankAccountNumber,
                    Name1 = user.Name,
                    Name2 = user.Family,
                    SecretCode = user.SecretCode,
                };
            }
        }

        var paymentResult = _bankProviderService.CreatePaymentRequest(new(_userService.PhoneNumber ?? _userService.UserEmail, (int)bankTransaction.TotalPriceWithMinusDiscount, user?.LoyaltySetting?.LoyaltyName, "", null));

        paymentResult.Media = bankProvider;

        if (paymentResult.StatusCode == HttpStatusCode.OK)
        {
            bankTransaction = model.ToEntity(buyTransactionRequest, user, userBankAccount, userLoyaltySetting, BankTransactionStatus.BankRedirecting, UserLoyaltySettingDepositStatus.DepositCash, BuyOrderStatus.OrderRequesting);

            await _bankTransactionService.AddAsync(bankTransaction, cancellationToken);

            return new()
            {
                BankRedirectingCode = bankTransaction.TrackNumber,
                BankRedirectingUrl = paymentResult.BankPaymentUrl,
                BankRedirectingResultCode = paymentResult.ResultCode,
                BankRedirectingResultMessage = paymentResult.ResultMessage,
                BankRedirectingTransActionTime = paymentResult.TransActionTime,
                BankRedirectingUniqueId = paymentResult.BankUniqueId,
                BankRedirectingOrderId = paymentResult.PublicOrderId,
                BankRedirectingMedia = bankProvider,

                RequestSuccessfully = true,
            };
        }

        if (model.IsFrontRequest && ZibalExceptionHelper.ExceptionMessagesForShowCustomer.ContainsKey(paymentResult.StatusCode))
            throw new BadRequestException(paymentResult.ResultMessage);

        throw new BadRequestException($"{ZibalExceptionHelper.ExceptionMessagesForShowCustomer[paymentResult.StatusCode]}-{bankProvider}");
    }
    #endregion
}
