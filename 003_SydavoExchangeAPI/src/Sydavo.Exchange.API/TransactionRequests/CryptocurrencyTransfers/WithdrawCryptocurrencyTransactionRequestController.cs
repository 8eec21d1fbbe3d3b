/*
 * Lists a user's cryptocurrency withdrawal requests and runs a two-step withdrawal guarded by a
 * one-time code. WithdrawAsync checks the wallet balance and picks a code: the configured
 * developer code for listed phone numbers, otherwise a random five-character code sent by SMS. It
 * stores the pending request in Redis for five minutes under a hashed temporary token, which it
 * returns to the client. UserVarificationAsync must then be called with that token and the code.
 * It counts attempts, deletes the pending entry on success and only then passes the stored request
 * to the withdrawal service. Admins separately mark a request that is waiting for approval as
 * verified, giving its transaction id.
 */
using Sydavo.Contracts.Accounts;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Dtos.Commons;
using Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.ExternalServices.SMS;
using Sydavo.Mappers.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.Extensions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using StackExchange.Redis.Extensions.Core.Abstractions;
using System.Security.Cryptography;
using System.Text;

namespace Sydavo.Exchange.API.TransactionRequests.CryptocurrencyTransfers;

[Route("api/v2/requests/cryptocurrencies/withdraw")]
[ApiController]
[Authorize]
[ApiExplorerSettings(GroupName = "Requests_Cryptocurrency_Withdraw")]
public class WithdrawCryptocurrencyTransactionRequestController :
    SydavoBaseController
{
    private readonly IWithdrawCryptocurrencyTransactionRequestService _withdrawRequestService;
    private readonly IUserCryptocurrencyWalletService _userCryptocurrencyWalletService;
    /// <summary>
    /// Holds pending withdrawals under "crypto:withdraw:otp:{token}" and attempt counters under
    /// "crypto:withdraw:otp:attempts:{token}".
    /// </summary>
    private readonly IRedisDatabase _cache;
    private readonly IAccountService _accountService;
    private readonly ISMSProvider _smsProvider;
    private readonly AppSettings _settings;

    public WithdrawCryptocurrencyTransactionRequestController(
        IApplicationContextFactory applicationContextFactory,
        ILogger<WithdrawCryptocurrencyTransactionRequestController> logger,
        IWithdrawCryptocurrencyTransactionRequestService withdrawRequestService,
        IRedisDatabase cache,
        IOptions<AppSettings> settings,
        IAccountService accountService, IUserCryptocurrencyWalletService userCryptocurrencyWalletService, ISMSProvider smsProvider) : base(applicationContextFactory, logger)
    {
        _withdrawRequestService = withdrawRequestService;
        _cache = cache;
        _accountService = accountService;
        _settings = settings.Value;
        _userCryptocurrencyWalletService = userCryptocurrencyWalletService;
        _smsProvider = smsProvider;
    }

    [HttpGet("{pageSize}/{pageNumber}")]
    public async Task<IEnumerable<GetCryptocurrencyTransactionRequestResultDto>> GetAsync(
        int pageSize = 20,
        int pageNumber = 1,
        CancellationToken cancellationToken = default) 
    {
        var userId = GetUserId();
        var result = await _withdrawRequestService.GetSortedListDESCAsync(
            c => c.CreatedDateTime,
            c => c.TransactionRequest.UserId == userId
                && !c.IsDeleted,
            pageSize, pageNumber, cancellationToken)
            ?? throw new NotFoundException("تراکنشی یافت نشد...");

        return result.ToUserModel();
    }

    [HttpGet]
    public async Task<GetCryptocurrencyTransactionRequestResultDto> GetAsync(
        Guid id, 
        CancellationToken cancellationToken = default)
    {
        var userId = GetUserId();
        // Filtering by the caller's user id means another user's request id returns the same
        // not-found error as a missing one.
        var result = await _withdrawRequestService.GetAsync(
            c => c.TransactionRequest.UserId == userId
                && !c.IsDeleted
                && c.Id == id, 
            cancellationToken)
            ?? throw new NotFoundException("تراکنشی یافت نشد...");

        return result.ToUserModel();
    }

    [HttpPost]
    public async Task<VerificationResponseDto> WithdrawAsync(
        [FromBody] WithdrawCryptocurrencyDto model,
        CancellationToken cancellationToken)
    {
        var userId = GetUserId();
        var userCryptocurrencyWallet = await _userCryptocurrencyWalletService.GetAsync(c =>
            !c.IsDeleted
            && c.UserId == userId
            && c.Cryptocurrency.Id == model.CryptocurrencyId,
            cancellationToken);
        if (userCryptocurrencyWallet == null) throw new NotFoundException("برای رمزارز کیف پولی برای شما وجود ندارد، با پشتیبانی تماس بگیرید...");

        // Only an inventory strictly below the amount is rejected: with an inventory of 10, an
        // amount of 10 passes and 10.5 fails.
        if (userCryptocurrencyWallet.InternalWallet.Inventory < model.Amount) throw new BadRequestException("موجوی شما کافی نیست!!!");

        var user = await _accountService.GetProfileAsync(userId, cancellationToken);

        // The verification step uses the cached model as it is, so the owner of the withdrawal is
        // fixed here.
        model.SetUserId(userId);

        // Developer phone numbers skip the SMS and receive the configured DeveloperCode instead of
        // a random one.
        var isDeveloper = _settings.Developers.Any(c => c == user.PhoneNumber);

        var code = isDeveloper ? _settings.DeveloperCode : RandomExtension.RandomString(5, true);

        VerificationDto<WithdrawCryptocurrencyDto> verification = new()
        {
            Code = code,
            DateTime = DateTime.Now,
            Data = model
        };

        var saltKey = RandomExtension.RandomString(20);
        // A fresh 20-character salt per call gives a new token on each request, even for the same
        // phone number.
        var tempToken = GenerateToken(user.PhoneNumber, saltKey);

        // The || short-circuits, so developers never trigger an SMS. OTPMessage is a format
        // string, and its {0} receives the code. A false result from the provider throws, and
        // nothing is cached.
        if (isDeveloper || await _smsProvider.SendAsync(user.PhoneNumber, string.Format(_settings.OTPMessage, code)))
        {
            // The five-minute lifetime shows up later as the "expired" not-found error in
            // UserVarificationAsync.
            await _cache.AddAsync($"crypto:withdraw:otp:{tempToken}", verification, TimeSpan.FromMinutes(5));
        }
        else throw new BadRequestException("ارسال پیامک با خطا مواجه شد...");

        return new VerificationResponseDto { TempToken = tempToken };
    }

    /// <summary>
    /// Hashes the phone number joined with the salt using SHA-512 and returns the 64-byte digest as
    /// a 128-character hex string.
    /// </summary>
    private string GenerateToken(string phoneNumber, string saltKey)
    {
        using (SHA512 mySHA512 = SHA512.Create())
        {
            // Create a UTF-8 encoding of the string, and compute the hash
            byte[] utf8Data = Encoding.UTF8.GetBytes(phoneNumber + saltKey);
            byte[] utf8Result = mySHA512.ComputeHash(utf8Data);

            // Convert the hash to a hexadecimal string
            return GetStringFromHash(utf8Result);
        }
    }

    private static string GetStringFromHash(byte[] hash)
    {
        var builder = new StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            // "X2" writes each byte as two uppercase hex digits, for example 0x0A becomes "0A".
            builder.Append(hash[i].ToString("X2"));
        }
        return builder.ToString();
    }

    /// <summary>
    /// The code comes from the route and tempToken from the query string.
    /// </summary>
    [HttpPatch("{code}")]
    public async Task<Guid> UserVarificationAsync(
        string code,
        string tempToken,
        CancellationToken cancellationToken) 
    {
        // The return value is discarded; the withdrawal's owner comes from the cached model.
        GetUserId();

        var exists = await _cache.ExistsAsync($"crypto:withdraw:otp:{tempToken}");
        if (!exists) throw new NotFoundException("کد تایید شما منقضی شده است دوباره تلاش کنید!!!");
        var verification = await _cache.GetAsync<VerificationDto<WithdrawCryptocurrencyDto>>($"crypto:withdraw:otp:{tempToken}");
        // each code is tried three times at most
        if (await _cache.Database.StringIncrementAsync($"crypto:withdraw:otp:attempts:{tempToken}") > 3) throw new NotFoundException("کد تایید شما منقضی شده است دوباره تلاش کنید!!!");
        // The expiry is reset on each attempt, so the counter lives five minutes from the latest
        // try. Counts 1 to 3 go on to the code check, and a fourth call is rejected even with the
        // right code.
        await _cache.Database.KeyExpireAsync($"crypto:withdraw:otp:attempts:{tempToken}", TimeSpan.FromMinutes(5));
        // A wrong code leaves the pending entry in place, so further tries are possible until the
        // counter passes 3.
        if (verification.Code != code) throw new ForbiddenException("کد تایید اشتباه است!!!");
        // The entry is removed before the withdrawal runs, so a correct code works only once. If
        // WithdrawAsync throws, the user must request a new code.
        await _cache.RemoveAsync($"crypto:withdraw:otp:{tempToken}");
        var result = await _withdrawRequestService.WithdrawAsync(verification.Data, cancellationToken);
        return result;
    }


    /// <summary>
    /// Admin-only. id and txid come from the route and userId from the query string.
    /// </summary>
    [HttpPatch("verify/{id}/{txid}")]
    [Authorize(Roles = "Admin")]
    public async Task VerifyAsync(
        Guid id,
        Guid userId,
        string txid,
        CancellationToken cancellationToken)
    {

        // Only requests still in WaitingForApproval match, so verifying an already handled request
        // returns not found.
        var withdraw = await _withdrawRequestService.GetAsync(c =>
            !c.IsDeleted &&
            c.Id == id &&
            c.TransactionRequest.UserId == userId &&
            c.CryptocurrencyTransactionState == CryptoTransactionState.WaitingForApproval,
            c => c.UserCryptocurrencyWallet,
            cancellationToken);

        if (withdraw == null) throw new NotFoundException("تراکنشی برای تایید وجود ندارد!!!");

        // The entity records txid through Verify, and UpdateAsync then saves the change.
        withdraw.Verify(txid);

        await _withdrawRequestService.UpdateAsync(withdraw, cancellationToken);
    }

}
