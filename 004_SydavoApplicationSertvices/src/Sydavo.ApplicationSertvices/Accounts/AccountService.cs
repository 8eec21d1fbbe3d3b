/*
 * Handles phone sign-in with one-time SMS codes kept in Redis, account creation, access-token
 * issuing through IdentityServer, and the flags and files of identity verification.
 * RequestOTPAsync stores the code under a random temp-token key and sets a second key per phone
 * that throttles resends. ConfirmPhoneNumberOTP reads the code by temp token, counts attempts,
 * deletes both keys on a match, then finds or creates the user. Every user is created through
 * CreateUserAsync, which adds a fiat wallet and a loyalty setting. Each verification step loads
 * the user with GetUserAsync, which throws when the user is missing, changes fields and saves
 * through UpdateProfileAsync.
 */
using System.Security.Claims;
using IdentityModel;
using IdentityServer4.Configuration;
using IdentityServer4.Models;
using IdentityServer4.Services;
using IdentityServer4.Stores;
using Sydavo.Contracts.Accounts;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Dtos.Accounts;
using Sydavo.Dtos.Commons;
using Sydavo.ExternalServices.InformationValidations;
using Sydavo.ExternalServices.SMS;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using StackExchange.Redis.Extensions.Core.Abstractions;

namespace Sydavo.ApplicationSertvices.Accounts;

public class AccountService : IAccountService
{
    /// <summary>
    /// One lifetime serves the code entry, the phone key and the attempt counter. It is also
    /// returned to the client as TTL, which is 120 seconds.
    /// </summary>
    private static readonly TimeSpan OTPLifetime = TimeSpan.FromMinutes(2);

    private readonly UserManager<SydavoUser> _userManager;
    private readonly ApplicationDbContext _dbContext;
    private readonly ISMSProvider _smsProvider;
    private readonly IRedisDatabase _cache;
    private readonly IInformationValidationProvider _informationValidationProvider;
    private readonly ITokenCreationService _tokenCreationService;
    private readonly IResourceStore _resourceStore;
    private readonly IdentityServerOptions _identityServerOptions;
    private readonly AppSettings _settings;

    #region Constructor
    public AccountService(UserManager<SydavoUser> userManager,
        ApplicationDbContext dbContext,
        ISMSProvider smsProvider,
        IRedisDatabase cache,
        IInformationValidationProvider informationValidationProvider,
        ITokenCreationService tokenCreationService,
        IResourceStore resourceStore,
        IdentityServerOptions identityServerOptions,
        IOptions<AppSettings> options)
    {
        _userManager = userManager;
        _dbContext = dbContext;
        _smsProvider = smsProvider;
        _cache = cache;
        _informationValidationProvider = informationValidationProvider;
        _tokenCreationService = tokenCreationService;
        _resourceStore = resourceStore;
        _identityServerOptions = identityServerOptions;
        _settings = options.Value;
    }
    #endregion

    #region Profile
    public async Task<SydavoUser> GetProfileAsync(Guid id, CancellationToken cancellationToken)
        => await _userManager.Users.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

    public async Task<List<SydavoUser>> GetAllAsync(CancellationToken cancellationToken)
        => await _userManager.Users.ToListAsync(cancellationToken);

    public async Task<bool> UpdateProfileAsync(SydavoUser user, CancellationToken cancellationToken)
        => (await _userManager.UpdateAsync(user)).Succeeded;

    /// <summary>
    /// A null id becomes Guid.Empty, so GetUserAsync throws NotFound instead of updating anyone. On
    /// success the user's security stamp is rotated.
    /// </summary>
    public async Task<bool> LogoutAsync(Guid? userId, CancellationToken cancellationToken)
        => (await _userManager.UpdateSecurityStampAsync(await GetUserAsync(userId ?? Guid.Empty, cancellationToken))).Succeeded;
    #endregion

    #region OTP and registration
    public async Task<OTPResultDto> RequestOTPAsync(string phoneNumber, CancellationToken cancellationToken)
    {
        // A positive TTL means a code for this phone is still live, so a new one is refused until
        // the phone key expires, at most 120 seconds later.
        if (await GetTTLOTPAsync(phoneNumber, cancellationToken) > 0)
            throw new BadRequestException("کد تایید برای شما ارسال شده است، پس از پایان زمان آن دوباره تلاش کنید...");

        // Numbers in the Developers list get the fixed DeveloperCode, and no SMS is sent to them.
        var isDeveloper = _settings.Developers.Any(c => c == phoneNumber);
        var code = isDeveloper ? _settings.DeveloperCode : RandomExtension.RandomString(5, true);
        if (!isDeveloper && !await _smsProvider.SendVerifySmsAsync(phoneNumber, code))
            throw new BadRequestException("ارسال پیامک با خطا مواجه شد...");

        // The temp token is the only handle the client receives; the code itself is never
        // returned.
        var tempToken = RandomExtension.RandomString(32);
        // The code entry holds the code, the time and the phone. The phone key holds only the temp
        // token and is read here only through its TTL.
        await _cache.AddAsync(OTPKey(tempToken), new VerificationDto<string> { Code = code, DateTime = DateTime.Now, Data = phoneNumber }, OTPLifetime);
        await _cache.AddAsync(OTPPhoneKey(phoneNumber), tempToken, OTPLifetime);

        return new OTPResultDto { TempToken = tempToken, TTL = (int)OTPLifetime.TotalSeconds };
    }

    /// <summary>
    /// Returns whole seconds left, truncated: 95.7 becomes 95. Returns 0 when the key is missing or
    /// has no expiry.
    /// </summary>
    public async Task<int> GetTTLOTPAsync(string phoneNumber, CancellationToken cancellationToken)
    {
        var ttl = await _cache.Database.KeyTimeToLiveAsync(OTPPhoneKey(phoneNumber));
        return (int)(ttl?.TotalSeconds ?? 0);
    }

    /// <summary>
    /// تایید شماره موبایل با کد پیامک شده؛ کاربری که هنوز ثبت نشده است ساخته می‌شود
    /// </summary>
    public async Task<SydavoUser> ConfirmPhoneNumberOTP(string tempToken, string confirmationCode, CancellationToken cancellationToken)
    {
        // A missing entry means the code expired or was already used.
        var verification = await _cache.GetAsync<VerificationDto<string>>(OTPKey(tempToken))
                           ?? throw new NotFoundException("کد تایید شما منقضی شده است دوباره تلاش کنید!!!");
        // The counter is incremented before the code is compared, so on a given temp token the
        // fourth try fails even with the right code: the values are 1, 2, 3, then 4, which is
        // greater than 3. The expiry is set after the increment, so the counter lives OTPLifetime
        // from the latest attempt.
        if (await _cache.Database.StringIncrementAsync(OTPKey(tempToken) + ":attempts") > 3)
            throw new NotFoundException("کد تایید شما منقضی شده است دوباره تلاش کنید!!!");
        await _cache.Database.KeyExpireAsync(OTPKey(tempToken) + ":attempts", OTPLifetime);
        if (verification.Code != confirmationCode)
            throw new ForbiddenException("کد تایید اشتباه است!!!");

        // Deleting both keys makes the temp token single use and lets the phone request a new code
        // at once.
        await _cache.RemoveAsync(OTPKey(tempToken));
        await _cache.RemoveAsync(OTPPhoneKey(verification.Data));

        // Either an existing user matched by phone or a new passwordless user named by phone. In
        // both cases PhoneNumberConfirmed is set and saved.
        var user = await _userManager.Users.FirstOrDefaultAsync(c => c.PhoneNumber == verification.Data, cancellationToken)
                   ?? await CreateUserAsync(new SydavoUser { UserName = verification.Data, PhoneNumber = verification.Data }, null, cancellationToken);
        user.PhoneNumberConfirmed = true;
        await _userManager.UpdateAsync(user);
        return user;
    }

    public async Task<SydavoUser> RegisterAsync(RegisterDto model, CancellationToken cancellationToken)
    {
        // The duplicate check is on PhoneNumber, not on user name, and runs before any user is
        // created.
        if (await _userManager.Users.AnyAsync(c => c.PhoneNumber == model.PhoneNumber, cancellationToken))
            throw new ConflictException("این شماره موبایل قبلا ثبت شده است...");

        return await CreateUserAsync(new SydavoUser
        {
            UserName = model.PhoneNumber,
            PhoneNumber = model.PhoneNumber,
            FirstName = model.FirstName,
            LastName = model.LastName
        }, model.Password, cancellationToken);
    }

    /// <summary>
    /// هر کاربر یک کیف پول تومانی و تنظیمات وفاداری با شناسه خودش دارد
    /// </summary>
    private async Task<SydavoUser> CreateUserAsync(SydavoUser user, string? password, CancellationToken cancellationToken)
    {
        // A null password creates a user with no password, who can then sign in only by one-time
        // code. Identity's failure descriptions are joined into one BadRequest.
        var result = password == null ? await _userManager.CreateAsync(user) : await _userManager.CreateAsync(user, password);
        if (!result.Succeeded)
            throw new BadRequestException(string.Join(" ", result.Errors.Select(c => c.Description)));

        // The wallet and loyalty rows are saved after the user already exists, so a failure here
        // leaves the user without them. Every new user starts at LoyaltyLevel.Basic with a fee of
        // 0.5.
        await _dbContext.Set<UserFiatWallet>().AddAsync(UserFiatWallet.Create(user.Id), cancellationToken);
        await _dbContext.Set<UserLoyaltySetting>().AddAsync(UserLoyaltySetting.Create(user.Id, LoyaltyLevel.Basic, 0.5m), cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return user;
    }

    /// <summary>
    /// توکن دسترسی IdentityServer برای همه API های فعال، همان که JwtBearer می‌پذیرد
    /// </summary>
    public async Task<string> GetTokenAsync(SydavoUser user, CancellationToken cancellationToken)
    {
        // Every enabled API resource becomes an audience, and each of its scopes becomes one scope
        // claim. The token therefore grants all enabled APIs and lasts 3600 seconds. A user
        // without a phone gets an empty phone_number claim. auth_time is Unix seconds, typed as
        // Integer64.
        var apiResources = (await _resourceStore.GetAllEnabledResourcesAsync()).ApiResources;
        var claims = new List<Claim>
        {
            new(JwtClaimTypes.Subject, user.Id.ToString()),
            new(JwtClaimTypes.PhoneNumber, user.PhoneNumber ?? ""),
            new(JwtClaimTypes.AuthenticationTime, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };
        claims.AddRange(apiResources.SelectMany(c => c.Scopes).Select(c => new Claim(JwtClaimTypes.Scope, c.Name)));

        return await _tokenCreationService.CreateTokenAsync(new Token(OidcConstants.TokenTypes.AccessToken)
        {
            Issuer = _identityServerOptions.IssuerUri,
            CreationTime = DateTime.UtcNow,
            Lifetime = 3600,
            Audiences = apiResources.Select(c => c.Name).ToList(),
            Claims = claims
        });
    }
    #endregion

    #region Identity verification
    public async Task<bool> VerifyInformationAsync(Guid userId, VerificationInformationDto model, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        // The external provider must match the national code to the user's phone. Only then are
        // the national code and birth date stored and ConfirmPersonalInfo set.
        if (!await _informationValidationProvider.ValidateMobileNumberByNationalIdAsync(model.NationalCode, user.PhoneNumber, cancellationToken))
            throw new ForbiddenException("شماره موبایل شما با کد ملی همخوانی ندارد...");

        user.NationalCode = model.NationalCode;
        user.BirthDate = model.BirthDate;
        user.ConfirmPersonalInfo = true;
        return await UpdateProfileAsync(user, cancellationToken);
    }

    public async Task<bool> VerifyRuleAsync(Guid userId, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        user.ConfirmRules = true;
        return await UpdateProfileAsync(user, cancellationToken);
    }

    public async Task<bool> UploadSelfieImageFileAsync(IFormFile file, Guid userId, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        // Uploading a new image clears the admin's approval of the image, so a replaced file has
        // to be approved again.
        user.SelfieImagePath = await SaveFileAsync(file, "image/", userId, "selfie-image", cancellationToken);
        user.AdminConfirmSelfieImage = false;
        return await UpdateProfileAsync(user, cancellationToken);
    }

    public async Task<bool> UploadSelfieVideoFileAsync(IFormFile file, Guid userId, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        // The same as the image upload: a new video clears AdminConfirmSelfieVideo.
        user.SelfieVideoPath = await SaveFileAsync(file, "video/", userId, "selfie-video", cancellationToken);
        user.AdminConfirmSelfieVideo = false;
        return await UpdateProfileAsync(user, cancellationToken);
    }

    public async Task<bool> VerifyDocumentsAsync(Guid userId, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        // Both files must have been uploaded before the user can confirm their documents.
        if (user.SelfieImagePath == null || user.SelfieVideoPath == null)
            throw new BadRequestException("ابتدا تصویر و ویدیوی سلفی خود را بارگزاری کنید...");

        user.ConfirmDocuments = true;
        return await UpdateProfileAsync(user, cancellationToken);
    }

    public async Task<bool> AdminVerifyFileAsync(Guid userId, ConfirmationFileType fileType, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        // Any fileType other than SelfieImage is treated as the video.
        if ((fileType == ConfirmationFileType.SelfieImage ? user.SelfieImagePath : user.SelfieVideoPath) == null)
            throw new BadRequestException("این فایل هنوز بارگزاری نشده است...");

        if (fileType == ConfirmationFileType.SelfieImage)
            user.AdminConfirmSelfieImage = true;
        else
            user.AdminConfirmSelfieVideo = true;
        // This is true only when the user has confirmed their documents and both files are
        // approved. For example, if the image is approved and the video is not, it is false;
        // approving the video later turns it true, provided ConfirmDocuments is set.
        user.AdminConfirmDocuments = user.ConfirmDocuments && user.AdminConfirmSelfieImage && user.AdminConfirmSelfieVideo;
        return await UpdateProfileAsync(user, cancellationToken);
    }

    public async Task<VerificationStateDto> GetVerificationStateAsync(Guid userId, CancellationToken cancellationToken)
    {
        var user = await GetUserAsync(userId, cancellationToken);
        return new VerificationStateDto
        {
            ConfirmPhoneNumber = user.PhoneNumberConfirmed,
            ConfirmPersonalInfo = user.ConfirmPersonalInfo,
            ConfirmRules = user.ConfirmRules,
            HasSelfieImage = user.SelfieImagePath != null,
            HasSelfieVideo = user.SelfieVideoPath != null,
            ConfirmDocuments = user.ConfirmDocuments,
            AdminConfirmDocuments = user.AdminConfirmDocuments
        };
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Throws NotFound with the User_NotFound message id when no user has this id.
    /// </summary>
    private async Task<SydavoUser> GetUserAsync(Guid userId, CancellationToken cancellationToken)
        => await GetProfileAsync(userId, cancellationToken) ?? throw new NotFoundException(ResponseMessageId.User_NotFound);

    private async Task<string> SaveFileAsync(IFormFile file, string contentType, Guid userId, string name, CancellationToken cancellationToken)
    {
        // Rejects a null or empty file, or a content type that does not start with the given
        // prefix ("image/" or "video/"). A missing content type fails too, because the comparison
        // is != true.
        if (file == null || file.Length == 0 || file.ContentType?.StartsWith(contentType) != true)
            throw new BadRequestException("فایل ارسال شده معتبر نیست...");

        // Files go to UploadPath/{userId}/{name}{extension}, with the extension taken from the
        // client's file name. File.Create truncates an existing file, so a new upload with the
        // same extension overwrites the old one. The full path is returned and stored on the user.
        var folder = Path.Combine(_settings.UploadPath, userId.ToString());
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name + Path.GetExtension(file.FileName));
        await using var stream = File.Create(path);
        await file.CopyToAsync(stream, cancellationToken);
        return path;
    }

    /// <summary>
    /// The temp-token key; the same string plus ":attempts" names the attempt counter.
    /// </summary>
    private static string OTPKey(string tempToken) => "account:otp:" + tempToken;

    /// <summary>
    /// The per-phone key, whose TTL alone decides whether a new code may be requested.
    /// </summary>
    private static string OTPPhoneKey(string phoneNumber) => "account:otp:phone:" + phoneNumber;
    #endregion
}
