/*
 * Handles the caller's currency withdrawal requests: a listing and an id lookup, built as for
 * deposits, and a two-step withdrawal confirmed by a one-time code. WithdrawAsync checks the fiat
 * wallet balance, picks a code and sends it by SMS. It then caches the code with the withdrawal
 * DTO in Redis for five minutes, keyed by a SHA-512 hex token built from the phone number plus a
 * random salt. The client gets that token back and later calls UserVarificationAsync with it and
 * the code. The cached entry and an attempts counter keyed by the same token are the state shared
 * between the two calls. Only a matching code releases the stored DTO to the withdraw service.
 */
using Sydavo.Contracts.Accounts;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.FiatWallets;
using Sydavo.Dtos.Commons;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.ExternalServices.SMS;
using Sydavo.Mappers.TransactionRequests.CurrencyTransfers;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.Extensions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis.Extensions.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Exchange.API.TransactionRequests.CurrencyTransfers
{
    [Route("api/v2/requests/currencies/withdraw")]
    [ApiController]
    [Authorize]
    [ApiExplorerSettings(GroupName = "Requests_Currency_Withdraw")]
    public class WithdrawCurrencyTransactionRequestController : SydavoBaseController
    {
        private readonly IWithdrawCurrencyTransactionRequestService _withdrawRequestService;
        private readonly IUserFiatWalletService _userFiatWalletService;
        private readonly IAccountService _accountService;
        private readonly ISMSProvider _smsProvider;
        /// <summary>
        /// Holds pending withdrawals and attempt counters between WithdrawAsync and
        /// UserVarificationAsync.
        /// </summary>
        private readonly IRedisDatabase _cache;
        /// <summary>
        /// Supplies the Developers phone list, DeveloperCode and the OTPMessage format string used
        /// by WithdrawAsync.
        /// </summary>
        private readonly AppSettings _settings;

        public WithdrawCurrencyTransactionRequestController(
            IApplicationContextFactory applicationContextFactory,
            ILogger<WithdrawCurrencyTransactionRequestController> logger,
            IWithdrawCurrencyTransactionRequestService withdrawRequestService,
            IUserFiatWalletService userFiatWalletService,
            ISMSProvider smsProvider,
            IRedisDatabase cache,
            IOptions<AppSettings> settings,
            IAccountService accountService) : base(applicationContextFactory, logger)
        {
            _withdrawRequestService = withdrawRequestService;
            _userFiatWalletService = userFiatWalletService;
            _smsProvider = smsProvider;
            _cache = cache;
            _accountService = accountService;
            _settings = settings.Value;
        }

        [HttpGet("{pageSize}/{pageNumber}")]
        public async Task<IEnumerable<GetCurrencyTransactionRequestResultDto>> GetAsync(
            int pageSize = 20,
            int pageNumber = 1,
            CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();

            // Same owner and soft-delete filter as the deposit listing, sorted newest first by
            // CreatedDateTime.
            var result = await _withdrawRequestService
                .GetSortedListDESCAsync(
                    c => c.CreatedDateTime,
                    c => c.TransactionRequest.UserId == userId
                      && !c.IsDeleted,
                    pageSize,
                    pageNumber,
                    cancellationToken);

            if (result == null)
                throw new NotFoundException("تراکنشی یافت نشد...");

            return result.ToUserModel();

        }

        [HttpGet]
        public async Task<GetCurrencyTransactionRequestResultDto> GetAsync(
            Guid id,
            CancellationToken cancellationToken = default)
        {

            var userId = GetUserId();

            var result = await _withdrawRequestService
                .GetAsync(
                    c => c.TransactionRequest.UserId == userId
                      && !c.IsDeleted
                      && c.Id == id,
                    cancellationToken);

            if (result is null)
                throw new NotFoundException("تراکنشی یافت نشد...");

            return result.ToUserModel();

        }

        [HttpPost]
        public async Task<VerificationResponseDto> WithdrawAsync(
            [FromBody] WithdrawCurrencyDto model,
            CancellationToken cancellationToken)
        {
            var userId = GetUserId();

            var userFiatWallet = await _userFiatWalletService.GetAsync(c => !c.IsDeleted && c.UserId == userId, cancellationToken);

            // A missing wallet ends the request with not found before any balance check.
            if (userFiatWallet == null)
                throw new NotFoundException("برای ارز کیف پولی برای شما وجود ندارد، با پشتیبانی تماس بگیرید...");

            // With Inventory 100, an Amount of 150 is rejected and an Amount of 100 passes. The
            // balance is checked only here, before the code is issued.
            if (userFiatWallet.Wallet.Inventory < model.Amount)
                throw new BadRequestException("موجوی شما کافی نیست!!!");

            var user = await _accountService.GetProfileAsync(userId, cancellationToken);

            model.SetUserId(userId);

            // Phone numbers in Developers get the configured DeveloperCode instead of a random
            // 5-character code, and the SMS send below is skipped for them.
            var isDeveloper = _settings.Developers.Any(c => c == user.PhoneNumber);

            var otpCode = isDeveloper ? _settings.DeveloperCode : RandomExtension.RandomString(5, true);

            // The DTO, with the user id already set, is cached with the code, so verification can
            // replay it without the client sending it again.
            var verification = new VerificationDto<WithdrawCurrencyDto>()
            {
                Code = otpCode,
                DateTime = DateTime.Now,
                Data = model
            };

            // A fresh 20-character salt makes each token different, even for repeated requests
            // from the same phone number.
            var saltKey = RandomExtension.RandomString(20);

            var tempToken = GenerateToken(user.PhoneNumber, saltKey);

            // For other users the SMS must report success before anything is cached. On failure
            // BadRequest is thrown and no token is returned.
            if (isDeveloper
                || await _smsProvider.SendAsync(user.PhoneNumber, string.Format(_settings.OTPMessage, otpCode)))
            {

                // After five minutes the entry is gone and verification reports the code as
                // expired.
                await _cache.AddAsync("fiat:withdraw:otp:" + tempToken, verification, TimeSpan.FromMinutes(5));

            }
            else
                throw new BadRequestException("ارسال پیامک با خطا مواجه شد...");

            return new VerificationResponseDto() { TempToken = tempToken };

        }

        /// <summary>
        /// SHA-512 yields 64 bytes, so the hex token is 128 characters long.
        /// </summary>
        private string GenerateToken(string phoneNumber, string saltKey)
        {
            using (SHA512 sha512Hash = SHA512.Create())
            {
                //From String to byte array
                byte[] sourceBytes = Encoding.UTF8.GetBytes(phoneNumber + saltKey);
                byte[] hashBytes = sha512Hash.ComputeHash(sourceBytes);
                string hash = GetStringFromHash(hashBytes);
                return hash;
            }
        }

        private static string GetStringFromHash(byte[] hash)
        {
            var result = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" writes each byte as two uppercase hex digits, so 10 becomes "0A".
                result.Append(hash[i].ToString("X2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// The code comes from the path and tempToken from the query string.
        /// </summary>
        [HttpPatch("{code}")]
        public async Task<Guid> UserVarificationAsync(
            string code,
            string tempToken,
            CancellationToken cancellationToken)
        {

            var userId = GetUserId();

            var exists = await _cache.ExistsAsync("fiat:withdraw:otp:" + tempToken);

            if (!exists)
                throw new NotFoundException("کد تایید شما منقضی شده است دوباره تلاش کنید!!!");

            var verification = await _cache.GetAsync<VerificationDto<WithdrawCurrencyDto>>("fiat:withdraw:otp:" + tempToken);

            //هر کد تایید تنها سه بار آزموده می‌شود
            if (await _cache.Database.StringIncrementAsync("fiat:withdraw:otp:attempts:" + tempToken) > 3)
                throw new NotFoundException("کد تایید شما منقضی شده است دوباره تلاش کنید!!!");
            // The counter rises before the code is compared. After three wrong tries the fourth
            // call is rejected even with the right code. Each attempt also resets the counter's
            // lifetime to five minutes.
            await _cache.Database.KeyExpireAsync("fiat:withdraw:otp:attempts:" + tempToken, TimeSpan.FromMinutes(5));

            // A wrong code leaves the cached entry in place, so retries stay possible until the
            // counter passes 3 or the entry expires.
            if (verification.Code != code)
                throw new ForbiddenException("کد تایید اشتباه است!!!");

            //فقط در صورتی که تطبیق داده شود دیگر امکان استفاده از کد نداریم
            await _cache.RemoveAsync("fiat:withdraw:otp:" + tempToken);

            // The withdrawal uses the DTO cached by WithdrawAsync, so the amount and user id are
            // the ones set when the code was issued.
            var result = await _withdrawRequestService.WithdrawAsync(verification.Data, cancellationToken);

            return result;

        }

    }
}
