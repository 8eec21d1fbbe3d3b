// Not this program's code: the METHODS region that followed the constructor in
// BuyTransactionRequestService.cs and DoBuyWithCreditCardRequestStep2Async that stood beside
// BuyRequestStep1Async (BuyTransactionRequestService.Step1.cs), kept unchanged.
// They repeat the interface's jobs against another model that no contract, entity or caller
// here has; the project file leaves this file out of the build.
using Sydavo.ApplicationSertvices.FiatWallets;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.Discounts;
using Sydavo.Dtos.Accounts;
using Sydavo.Dtos.Addresses;
using Sydavo.Dtos.Gateways;
using Sydavo.Dtos.SendGrid;
using Sydavo.Dtos.SendGridEmail;
using Sydavo.Dtos.Sms;
using Sydavo.Dtos.Telegram;
using Sydavo.Dtos.UserBankAccounts;
using Sydavo.Dtos.Wallets;
using Sydavo.ExternalServices;
using Sydavo.ExternalServices.Gateways;
using Sydavo.Mappers;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.Helpers;
using System.Security.Cryptography;
using Sydavo.ExternalServices.Sms;
using Sydavo.ApplicationSertvices.DEXRequests;
using Sydavo.Dtos.DEXRequests;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.Contracts;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Dtos.CryptocurrencyWallets;
using Sydavo.Dtos.FiatWallets;
using Sydavo.Dtos.CryptocurrencyWallets.Transactions;
using Sydavo.Dtos.Discounts;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Dtos.Loyalties;
using Sydavo.Pakages.Entities;
using Sydavo.Dtos.UserIdentityVerifications;
using Sydavo.Dtos.TransactionRequests;
using System.Data;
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
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Orders.Dealing;
using Sydavo.Domains.PaymentTransactions;
using Sydavo.Domains.Settlements;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.ExternalServices.BankServices.JibitModels.Requests;
using Sydavo.Dtos.ExternalServices.BankServices.ZibalModels.Requests;
using Sydavo.Dtos.ExternalServices.SmsServices.GhasedakModels;
using Sydavo.Dtos.Orders.Dealing;
using Sydavo.Mappers.BankTransactions;
using Sydavo.Mappers.Loyalties;
using Sydavo.Mappers.Orders.Dealing;
using Sydavo.Mappers.TransactionRequests.Dealings;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.ExternalServices.Dtos.Ipg;
using Sydavo.Pakages.ExternalServices.ExceptionTools;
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

public partial class BuyTransactionRequestService
{
    #region METHODS

    public async Task<Guid> BuyRequestStep1Async(BuyRequestStep1Dto request, CancellationToken cancellationToken)
    {
        var cryptocurrency = await _cryptocurrencyService.GetAsync(c => c.Id == request.Step1.CryptocurrencyId, cancellationToken);
        if (cryptocurrency is null)
            throw new KeyNotFoundException();

        var priceHistory = cryptocurrency.PriceHistory
                            .FirstOrDefault(c => !c.IsDeleted && c.Published);
        if (priceHistory is null)
            throw new KeyNotFoundException();

        if (request.DiscountCode is not null)
        {
            var discount = await _discountService.GetAsync(c => c.Code == request.DiscountCode && (!c.ExpireDateAtUtc.HasValue || c.ExpireDateAtUtc >= DateTime.UtcNow) && c.IsValid, cancellationToken);
            if (discount is null)
                throw new KeyNotFoundException();

            if (discount.Type != Domains.DiscountTypeEnum.General && discount.TransactionType != Domains.TransactionRequests.TransactionRequestTypeEnums.Buy)
                throw new NotSupportedException();

            discount.PaidCount++;
            await _discountService.UpdateAsync(discount, cancellationToken);

            request.DiscountId = discount.Id;
        }

        var buyRequest = await BuyRequestMapper.ToBaseAsync(request);

        buyRequest.IsActive = true;
        buyRequest.PriceHistoryId = priceHistory.Id;
        buyRequest.CryptocurrencyPrice = priceHistory.Price;

        buyRequest.PaymentStatus = PaymentStatusEnum.Waiting;
        buyRequest.TransactionRequest.Status = (int)TransactionRequestStatusEnums.Checking;
        buyRequest.TransactionRequest.RequestableType = Domains.RequestableTypeEnum.Buy;

        await _dbContext.Set<BuyTransactionRequest>().AddAsync(buyRequest, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return buyRequest.Id;
    }

    public async Task<GetPaymentRequestResultDto> BuyRequestStep2CreditSydavoAsync(CreditCardToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await GetAsync(c => c.Id == model.BuyRequestId, cancellationToken);
        if (buyRequest is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IsActive == false ||
            buyRequest.TransactionRequest.UserId != model.UserId)
            throw new NotSupportedException();

        var result = await _paymentProvider.GetPaymentRequestResultAsync(new()
        {
            Amount = (int)(buyRequest.TransactionRequest.IRRAmount ?? 0),
            NationalCode = model.NationalCode,
            CallbackUrl = new Uri(_settings.SiteOption.SiteUrl)
                            .AppendPathSegment("Bank")
                            .AppendPathSegment("BuyRequestStep3CreditSydavoAsync")
                            .AppendQueryParam("buyRequestId", buyRequest.Id)
                            .AbsoluteUri
        }, cancellationToken);

        await _bankTransactionService.CreateRequestAsync(new()
        {
            MobileNumber = result.MobileNumber,
            NationalCode = model.NationalCode,
            Amount = result.Amount,
            Details = result.Details,
            UserId = buyRequest.TransactionRequest.UserId,
            Status = Domains.BankTransactions.BankTransactionStatusEnums.Unverified,
            Token = result.Token,
            TransactionType = Domains.TransactionRequests.TransactionRequestTypeEnums.Buy,
            TransactionId = buyRequest.TransactionRequest.Id,
            Type = Domains.BankTransactions.BankTransactionTypeEnums.Request,
            Parameters = new System.Collections.Generic.List<BankTransactionParameters>(){
                new()
                {
                    Key = BankTransactionParameterNameEnum.BuyRequestId.ToString(),
                    Value = buyRequest.Id.ToString()
                },
                new()
                {
                    Key = BankTransactionParameterNameEnum.UserBankAccountId.ToString(),
                    Value = model.UserBankAccountId.ToString()
                }
            }
        }, cancellationToken);

        return result;
    }

    public async Task<Guid> BuyRequestStep2DirectSydavoAsync(DirectDebitToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await GetAsync(c => c.Id == model.BuyRequestId, cancellationToken);
        if (buyRequest is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IsActive == false ||
            buyRequest.TransactionRequest.UserId != model.UserId)
            throw new NotSupportedException();

        var userBankAccount = await _userBankAccountService.GetAsync(c => c.Id == model.UserBankAccountId, cancellationToken);
        if (userBankAccount is null)
            throw new KeyNotFoundException();

        if (userBankAccount.IsActive == false)
            throw new NotSupportedException();

        var user = await _accountService.GetAsync(c => c.Id == buyRequest.TransactionRequest.UserId, cancellationToken);
        if (user is null)
            throw new KeyNotFoundException();

        var bankTransaction = await _bankTransactionService.CreateRequestAsync(new()
        {
            MobileNumber = user.Mobile,
            NationalCode = user.NationalCode,
            Amount = (int)(buyRequest.TransactionRequest.IRRAmount ?? 0),
            Details = $"خرید ارزدیجیتال - {buyRequest.Cryptocurrency.PersianName}",
            UserId = buyRequest.TransactionRequest.UserId,
            Status = Domains.BankTransactions.BankTransactionStatusEnums.Unverified,
            TransactionType = Domains.TransactionRequests.TransactionRequestTypeEnums.Buy,
            TransactionId = buyRequest.TransactionRequest.Id,
            Type = Domains.BankTransactions.BankTransactionTypeEnums.Request,
            Parameters = new System.Collections.Generic.List<BankTransactionParameters>(){
                new()
                {
                    Key = BankTransactionParameterNameEnum.BuyRequestId.ToString(),
                    Value = buyRequest.Id.ToString()
                },
                new()
                {
                    Key = BankTransactionParameterNameEnum.UserBankAccountId.ToString(),
                    Value = userBankAccount.Id.ToString()
                }
            }
        }, cancellationToken);

        string err;
        var token = await _paymentProvider.ConfirmWithOTPAsync(new()
        {
            Amount = (int)bankTransaction.Amount,
            Mobile = user.Mobile,
            BankName = userBankAccount.Bank.Name,
            PanNumber = userBankAccount.Pan,
            NationalCode = user.NationalCode
        }, cancellationToken);

        if (string.IsNullOrWhiteSpace(token.Err))
        {
            bankTransaction.Token = token.Token;

            await _bankTransactionService.EditAsync(bankTransaction, cancellationToken);
            return token.Token;
        }

        bankTransaction.IsDeleted = true;
        await _bankTransactionService.EditAsync(bankTransaction, cancellationToken);

        err = token.Err;
        throw new InvalidOperationException(err);
    }

    public async Task<string> BuyRequestStep2InternalSydavoAsync(BaseToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await GetAsync(c => c.Id == model.BuyRequestId, cancellationToken);
        if (buyRequest is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IsActive == false ||
            buyRequest.TransactionRequest.UserId != model.UserId)
            throw new NotSupportedException();

        if (buyRequest.UserFiatWallet is not null && buyRequest.UserFiatWallet.Balance < (buyRequest.TransactionRequest.IRRAmount ?? 0))
            throw new InvalidOperationException($"share in ricial wallet is not enough!");

        if (buyRequest.UserCryptocurrencyWallet is not null && buyRequest.UserCryptocurrencyWallet.Balance < (buyRequest.TransactionRequest.CryptocurrencyAmountInToman ?? 0))
            throw new InvalidOperationException($"share in ctyptocurrency wallet is not enough!");

        var user = await _accountService.GetAsync(c => c.Id == buyRequest.TransactionRequest.UserId, cancellationToken);
        if (user is null)
            throw new KeyNotFoundException();

        var userLoyalty = await _userLoyaltySettingService.GetAsync(c => c.LoyaltyLevelId == user.LoyaltyLevelId, cancellationToken);
        if (userLoyalty is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IRRAmount is null || buyRequest.TransactionRequest.IRRAmount < _settings.PaymentOption.MinimumPurchaseInIRR)
            throw new ArgumentOutOfRangeException($"خرید حداقل {_settings.PaymentOption.MinimumPurchaseInIRR} تومان در واحد پول فیات");

        var bankTransaction = await _bankTransactionService.CreateRequestAsync(new()
        {
            MobileNumber = user.Mobile,
            NationalCode = user.NationalCode,
            Amount = (int)(buyRequest.TransactionRequest.IRRAmount ?? 0),
            Details = $"خرید ارزدیجیتال - {buyRequest.Cryptocurrency.PersianName}",
            UserId = buyRequest.TransactionRequest.UserId,
            Status = Domains.BankTransactions.BankTransactionStatusEnums.Unverified,
            TransactionType = Domains.TransactionRequests.TransactionRequestTypeEnums.Buy,
            TransactionId = buyRequest.TransactionRequest.Id,
            Type = Domains.BankTransactions.BankTransactionTypeEnums.Request,
            Parameters = new System.Collections.Generic.List<BankTransactionParameters>(){
                    new()
                    {
                        Key = BankTransactionParameterNameEnum.BuyRequestId.ToString(),
                        Value = buyRequest.Id.ToString()
                    }
                }
        }, cancellationToken);

        return bankTransaction.Token;
    }

    public async Task<string> PaymentVerificationAsync(BankTransaction entity, string token, string payment_status, CancellationToken cancellationToken)
    {
        try
        {
            var bankTransaction = await _bankTransactions
                .Include(c => c.Parameters)
                .FirstOrDefaultAsync(c => c.Id == entity.Id, cancellationToken);

            var requestId = new Guid(bankTransaction?.Parameters?.FirstOrDefault(c => c.Key == BankTransactionParameterNameEnum.BuyRequestId.ToString())?.Value);
            var buyRequest = await GetAsync(c => c.Id == requestId, cancellationToken);

            if (buyRequest.UserFiatWallet is not null && buyRequest.UserFiatWallet.Balance < (buyRequest.TransactionRequest.IRRAmount ?? 0))
                throw new InvalidOperationException($"share in ricial wallet is not enough!");

            if (buyRequest.UserCryptocurrencyWallet is not null && buyRequest.UserCryptocurrencyWallet.Balance < (buyRequest.TransactionRequest.CryptocurrencyAmountInToman ?? 0))
                throw new InvalidOperationException($"share in ctyptocurrency wallet is not enough!");

            var userBankAccountIdParameter = bankTransaction?.Parameters?.FirstOrDefault(c => c.Key == BankTransactionParameterNameEnum.UserBankAccountId.ToString());
            if (userBankAccountIdParameter is not null)
            {
                var userBankAccount = await _userBankAccountService.GetAsync(c => c.Id == new Guid(userBankAccountIdParameter?.Value), cancellationToken);
                var result = await _paymentProvider.AdviceAsync(new()
                {
                    Amount = bankTransaction.Amount,
                    Token = token
                }, cancellationToken);

                if (!string.IsNullOrWhiteSpace(result.Err))
                {
                    if (result.Err == "Duplicate Request!")
                    {
                        return result.Err;
                    }
                    else
                    {
                        await _bankTransactionService.FailureRequestAsync(bankTransaction.Id, cancellationToken);
                        var message = $"<table><tr><td><b> خطا در واریز زمان خرید ارزدیجیتال </b></td></tr><tr><td>آقا/خانم <b>{userBankAccount.OwnerName}</b> عزیز.</td></tr><tr><td>توسط بانک <b>{userBankAccount.Bank.Name}</b> تراکنشی به مبلغ <b>{bankTransaction.Amount.ToString("N0")}</b> ریال با کد پیگیری <b>{result.RefId}</b> در سیستم آرتان ثبت و تائیدیه پرداخت دریافت نشد</td></tr><tr><td>لطفا در صورت کسر مبلغ پرداختی با پشتیبانی آرتان تماس بگیرید.</td></tr></table>";
                        await _accountService.NotificationAsync(new()
                        {
                            AccountId = userBankAccount.UserId,
                            Title = "خطا در واریز زمان خرید ارزدیجیتال",
                            Message = message,
                            Link = $"/بازار/خرید ارز دیجیتال/تاریخچه/جزئیات/{bankTransaction.TransactionId}",
                            BankTransactionId = bankTransaction.Id
                        }, cancellationToken);

                        using var http = new System.Net.Http.HttpClient();
                        var response = await http.PostAsync($"https://api.telegram.org/{_settings.TelegramOption.Key}/sendMessage", new TelegramMessageDto
                        {
                            Chat_id = _settings.TelegramOption.Chat_id,
                            Text = @$" => شکست در زمان تایید ولیدیشن ویو((مبلغ) 
مبلغ  : {bankTransaction.Amount.ToString("N0")} 
شماره کارت :{userBankAccount.CardNumber} 
شماره شبا :{userBankAccount.Sheba}  
شماره حساب :{userBankAccount.Number} 
صاحب حساب :{userBankAccount.OwnerName} 
بانک :{userBankAccount.Bank.Name}
شماره تراکنش امور مالی جدید = 
#Error : {result.Err}"
                        }.ToData(), cancellationToken);

                        return requestId.ToString();
                    }
                }
            }

            await _bankTransactionService.CompleteRequestAsync(bankTransaction.Id, cancellationToken);

            if (buyRequest.UserFiatWallet is not null)
            {
                var fiatWallet = await _userFiatWalletService.MinusBalanceAsync(new()
                {
                    Amount = buyRequest.UserFiatWallet is not null ? (((double?)buyRequest.TransactionRequest.IRRAmount) ?? 0) : (((double?)buyRequest.TransactionRequest.CryptocurrencyAmountInToman) ?? 0)
                }, cancellationToken);

                buyRequest.UserFiatWallet = fiatWallet;
                buyRequest.FinalCryptocurrencyToman = buyRequest.UserFiatWallet.Cryptocurrency.Price;
            }
            else if (buyRequest.UserCryptocurrencyWallet is not null)
            {
                var priceHistory = buyRequest.Cryptocurrency.PriceHistory
                            .FirstOrDefault(c => !c.IsDeleted && c.Published);

                var cryptocurrencyId = buyRequest.Cryptocurrency.Symbol == "IRT" ? buyRequest.UserCryptocurrencyWallet.CryptocurrencyId : buyRequest.Cryptocurrency.Id;

                await _userCryptocurrencyWalletService.MinusBalanceAsync(new()
                {
                    Amount = buyRequest.UserFiatWallet is not null ? (((double?)buyRequest.TransactionRequest.IRRAmount) ?? 0) : (((double?)buyRequest.TransactionRequest.CryptocurrencyAmountInToman) ?? 0),
                    CryptocurrencyId = cryptocurrencyId
                }, cancellationToken);

                buyRequest.FinalCryptocurrencyToman = buyRequest.Cryptocurrency.Price;
            }

            var walletResult = await _userCryptocurrencyWalletService.AddBalanceAsync(new()
            {
                Amount = (((double?)buyRequest.TransactionRequest.RequestableAmount) ?? 0),
                UserId = buyRequest.TransactionRequest.UserId.Value,
                CryptocurrencyId = buyRequest.CryptocurrencyId.Value
            }, cancellationToken);

            var amount = ((decimal?)walletResult.Amount ?? 0);
            buyRequest.UserCryptocurrencyWallet = null;
            buyRequest.UserCryptocurrencyWalletId = walletResult.Id;
            buyRequest.TransactionRequest.RequestableAmount = amount;
            buyRequest.TransactionRequest.Status = (int)TransactionRequestStatusEnums.Approved;

            _buyRequestTransactions.Update(buyRequest);
            await _dbContext.SaveChangesAsync(cancellationToken);

            #region حوزه فعالیت

            var unitPrice = (decimal?)buyRequest.TransactionRequest.UnitPrice;

            if(unitPrice is null & buyRequest.UserFiatWallet is not null){
                unitPrice = buyRequest.UserFiatWallet.Cryptocurrency.Price;
            }else
            if(unitPrice is null & buyRequest.UserCryptocurrencyWallet is not null){
                unitPrice = buyRequest.UserCryptocurrencyWallet.Cryptocurrency.Price;
            }

            var buyerBankAccount = await _userBankAccountService.GetAsync(c => c.Id == buyRequest.UserBankAccountId, cancellationToken);
            var withdrawal = ((((decimal)buyerBankAccount.DailyWithdrawalLimitation) / unitPrice.Value) * 100) + amount;
            var deposit = ((((decimal)buyerBankAccount.DailyDepositsLimitation) / unitPrice.Value) * 100) + amount;
            if (withdrawal <= 0 || deposit <= 0)
            buyerBankAccount.IsActive = false;

            buyerBankAccount.DailyWithdrawalLimitation += ((buyRequest.TransactionRequest.IRRAmount ?? 0) * 100);
            buyerBankAccount.DailyDepositsLimitation += ((buyRequest.TransactionRequest.IRRAmount ?? 0) * 100);
            await _userBankAccountService.UpdateAsync(buyerBankAccount, cancellationToken);

            #endregion

            #region نمایش تغییرات در لاگ سیستم

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("تغییرات داده در بخش خرید ارز");
            sb.AppendLine($"=========CRITICAL==========");
            sb.AppendLine($"buyRequest.TransactionRequest = {buyRequest.TransactionRequest.ToJson()}");
            sb.AppendLine($"EDIT BY {_dbContext.CurrentUserEmailAddress()}::{_dbContext.CurrentUserId()}");

            _logger.LogCritical(sb.ToString());

            #endregion

            return requestId.ToString();
        }
        catch (Exception ex)
        {
            var bankTransaction = await _bankTransactionService.GetAsync(c => c.Id == entity.Id, cancellationToken);
            await _bankTransactionService.FailureRequestAsync(bankTransaction.Id, cancellationToken);

            var order = await GetAsync(c => c.Id == new Guid(bankTransaction?.Parameters?.FirstOrDefault(c => c.Key == BankTransactionParameterNameEnum.BuyRequestId.ToString())?.Value), cancellationToken);
            var message = @$"<table width=""100%"" border=""0"" align=""center"" cellpadding=""8"" cellspacing=""0"">
	<tbody><tr>
		<td><b style=""font-size:16px"">خطا در واریز زمان خرید ارزدیجیتال</b></td>
	</tr>
	<tr>
		<td>آقا یا خانم <b>{order.UserBankAccount.OwnerName}</b> عزیز.</td>
	</tr>
	<tr>
		<td>توسط بانک <b>{order.UserBankAccount.Bank.Name}</b> تراکنشی به مبلغ <b>{bankTransaction.Amount.ToString("N0")}</b> ریال با کد پیگیری <b>{bankTransaction.TransactionReference}</b> در سیستم آرتان ثبت و تائیدیه پرداخت دریافت نشد</td>
	</tr>
	<tr>
		<td >لطفا در صورت کسر مبلغ پرداختی با پشتیبانی آرتان تماس بگیرید.</td>
	</tr>
</tbody>
</table>";
            await _accountService.NotificationAsync(new()
            {
                AccountId = order.UserBankAccount.UserId,
                Title = "خطا در واریز زمان خرید ارزدیجیتال",
                Message = message,
                Link = $"/بازار/خرید ارز دیجیتال/تاریخچه/جزئیات/{bankTransaction.TransactionId}",
                BankTransactionId = bankTransaction.Id
            }, cancellationToken);

            var userBankAccount1 = await _userBankAccountService.GetAsync(c => c.Id == new Guid(bankTransaction.Parameters.FirstOrDefault(c => c.Key == BankTransactionParameterNameEnum.UserBankAccountId.ToString()).Value), cancellationToken);
            using var http = new System.Net.Http.HttpClient();
            var response = await http.PostAsync($"https://api.telegram.org/{_settings.TelegramOption.Key}/sendMessage", new TelegramMessageDto
            {
                Chat_id = _settings.TelegramOption.Chat_id,
                Text = @$" => شکست در زمان تایید ولیدیشن ویو((مبلغ) 
مبلغ  : {bankTransaction.Amount.ToString("N0")} 
شماره کارت :{userBankAccount1.CardNumber} 
شماره شبا :{userBankAccount1.Sheba}  
شماره حساب :{userBankAccount1.Number} 
صاحب حساب :{userBankAccount1.OwnerName} 
بانک :{userBankAccount1.Bank.Name}
شماره تراکنش امور مالی جدید = 
#Error : {ex.InnerException?.Message ?? ex.Message}"
            }.ToData(), cancellationToken);

            throw new EntityNotFoundException(ex.InnerException?.Message ?? ex.Message);
        }
    }

    public async Task<GetPaymentRequestResultDto> BuyRequestStep2CreditSelfAsync(CreditCardToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await GetAsync(c => c.Id == model.BuyRequestId, cancellationToken);
        if (buyRequest is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IsActive == false ||
            buyRequest.TransactionRequest.UserId != model.UserId)
            throw new NotSupportedException();

        var result = await _paymentProvider.GetPaymentRequestResultAsync(new()
        {
            Amount = (int)(buyRequest.TransactionRequest.IRRAmount ?? 0),
            NationalCode = model.NationalCode,
            CallbackUrl = new Uri(_settings.SiteOption.SiteUrl)
                            .AppendPathSegment("Bank")
                            .AppendPathSegment("BuyRequestStep3CreditSelfAsync")
                            .AppendQueryParam("buyRequestId", buyRequest.Id)
                            .AbsoluteUri
        }, cancellationToken);

        await _bankTransactionService.CreateRequestAsync(new()
        {
            MobileNumber = result.MobileNumber,
            NationalCode = model.NationalCode,
            Amount = result.Amount,
            Details = result.Details,
            UserId = buyRequest.TransactionRequest.UserId,
            Status = Domains.BankTransactions.BankTransactionStatusEnums.Unverified,
            Token = result.Token,
            TransactionType = Domains.TransactionRequests.TransactionRequestTypeEnums.Buy,
            TransactionId = buyRequest.TransactionRequest.Id,
            Type = Domains.BankTransactions.BankTransactionTypeEnums.Request,
            Parameters = new System.Collections.Generic.List<BankTransactionParameters>()
                {
                    new()
                    {
                        Key = BankTransactionParameterNameEnum.BuyRequestId.ToString(),
                        Value = buyRequest.Id.ToString()
                    },
                    new()
                    {
                        Key = BankTransactionParameterNameEnum.UserBankAccountId.ToString(),
                        Value = model.UserBankAccountId.ToString()
                    }
                }
        }, cancellationToken);

        return result;
    }

    public async Task<Guid> BuyRequestStep2DirectSelfAsync(DirectDebitToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await GetAsync(c => c.Id == model.BuyRequestId, cancellationToken);
        if (buyRequest is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IsActive == false ||
            buyRequest.TransactionRequest.UserId != model.UserId)
            throw new NotSupportedException();

        var userBankAccount = await _userBankAccountService.GetAsync(c => c.Id == model.UserBankAccountId, cancellationToken);
        if (userBankAccount is null)
            throw new KeyNotFoundException();

        if (userBankAccount.IsActive == false)
            throw new NotSupportedException();

        var user = await _accountService.GetAsync(c => c.Id == buyRequest.TransactionRequest.UserId, cancellationToken);
        if (user is null)
            throw new KeyNotFoundException();

        var bankTransaction = await _bankTransactionService.CreateRequestAsync(new()
        {
            MobileNumber = user.Mobile,
            NationalCode = user.NationalCode,
            Amount = (int)(buyRequest.TransactionRequest.IRRAmount ?? 0),
            Details = $"خرید ارزدیجیتال - {buyRequest.Cryptocurrency.PersianName}",
            UserId = buyRequest.TransactionRequest.UserId,
            Status = Domains.BankTransactions.BankTransactionStatusEnums.Unverified,
            TransactionType = Domains.TransactionRequests.TransactionRequestTypeEnums.Buy,
            TransactionId = buyRequest.TransactionRequest.Id,
            Type = Domains.BankTransactions.BankTransactionTypeEnums.Request,
            Parameters = new System.Collections.Generic.List<BankTransactionParameters>()
                {
                    new()
                    {
                        Key = BankTransactionParameterNameEnum.BuyRequestId.ToString(),
                        Value = buyRequest.Id.ToString()
                    },
                    new()
                    {
                        Key = BankTransactionParameterNameEnum.UserBankAccountId.ToString(),
                        Value = userBankAccount.Id.ToString()
                    }
                }
        }, cancellationToken);

        string err;
        var token = await _paymentProvider.ConfirmWithOTPAsync(new()
        {
            Amount = (int)bankTransaction.Amount,
            Mobile = user.Mobile,
            BankName = userBankAccount.Bank.Name,
            PanNumber = userBankAccount.Pan,
            NationalCode = user.NationalCode
        }, cancellationToken);

        if (string.IsNullOrWhiteSpace(token.Err))
        {
            bankTransaction.Token = token.Token;

            await _bankTransactionService.EditAsync(bankTransaction, cancellationToken);
            return token.Token;
        }

        bankTransaction.IsDeleted = true;
        await _bankTransactionService.EditAsync(bankTransaction, cancellationToken);

        err = token.Err;
        throw new InvalidOperationException(err);
    }

    public async Task<string> BuyRequestStep2InternalSelfAsync(BaseToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await GetAsync(c => c.Id == model.BuyRequestId, cancellationToken);
        if (buyRequest is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IsActive == false ||
            buyRequest.TransactionRequest.UserId != model.UserId)
            throw new NotSupportedException();

        if (buyRequest.UserFiatWallet is not null && buyRequest.UserFiatWallet.Balance < (buyRequest.TransactionRequest.IRRAmount ?? 0))
            throw new InvalidOperationException($"share in ricial wallet is not enough!");

        if (buyRequest.UserCryptocurrencyWallet is not null && buyRequest.UserCryptocurrencyWallet.Balance < (buyRequest.TransactionRequest.CryptocurrencyAmountInToman ?? 0))
            throw new InvalidOperationException($"share in ctyptocurrency wallet is not enough!");

        var user = await _accountService.GetAsync(c => c.Id == buyRequest.TransactionRequest.UserId, cancellationToken);
        if (user is null)
            throw new KeyNotFoundException();

        var userLoyalty = await _userLoyaltySettingService.GetAsync(c => c.LoyaltyLevelId == user.LoyaltyLevelId, cancellationToken);
        if (userLoyalty is null)
            throw new KeyNotFoundException();

        if (buyRequest.TransactionRequest.IRRAmount is null || buyRequest.TransactionRequest.IRRAmount < _settings.PaymentOption.MinimumPurchaseInIRR)
            throw new ArgumentOutOfRangeException($"خرید حداقل {_settings.PaymentOption.MinimumPurchaseInIRR} تومان در واحد پول فیات");

        var bankTransaction = await _bankTransactionService.CreateRequestAsync(new()
        {
            MobileNumber = user.Mobile,
            NationalCode = user.NationalCode,
            Amount = (int)(buyRequest.TransactionRequest.IRRAmount ?? 0),
            Details = $"خرید ارزدیجیتال - {buyRequest.Cryptocurrency.PersianName}",
            UserId = buyRequest.TransactionRequest.UserId,
            Status = Domains.BankTransactions.BankTransactionStatusEnums.Unverified,
            TransactionType = Domains.TransactionRequests.TransactionRequestTypeEnums.Buy,
            TransactionId = buyRequest.TransactionRequest.Id,
            Type = Domains.BankTransactions.BankTransactionTypeEnums.Request,
            Parameters = new System.Collections.Generic.List<BankTransactionParameters>()
                {
                    new()
                    {
                        Key = BankTransactionParameterNameEnum.BuyRequestId.ToString(),
                        Value = buyRequest.Id.ToString()
                    }
                }
        }, cancellationToken);

        return bankTransaction.Token;
    }

    #endregion
    #region Actions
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
