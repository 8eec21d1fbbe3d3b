/*
 * Handles a user's request to sell cryptocurrency in stages, all over one shared
 * ApplicationDbContext. Step 1 checks that the quoted price is still the current published one and
 * applies an optional discount code. It then fills in whichever of amount or total price was left
 * out and stores a new request. Step 2 loads that pending request for its owner and hands it, with
 * the user's loyalty setting and wallets, to the entity for either a Sydavo-wallet payout or a
 * self-wallet transfer carrying a Txid. VerifySelfWalletAsync later passes the user's Toman wallet
 * to the entity to verify the request, and each step persists the entity's changes with
 * SaveChangesAsync.
 */
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.Discounts;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.Commons.ValueObjects;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.FiatTransactions.ValueObjects;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Dtos.Commons;
using Sydavo.Dtos.TransactionRequests;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Infrastructures.Commons;
using Sydavo.Mappers.TransactionRequests.Dealings;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;

/// <summary>
/// Specializes BaseService for SellTransactionRequest keyed by Guid; the overridden reads load the
/// request together with its related entities, so callers get the whole graph from one query.
/// </summary>
public class SellTransactionRequestService : BaseService<SellTransactionRequest, Guid, SellTransactionRequestService>, ISellTransactionRequestService
{
    #region Constructor
    private readonly DbSet<SellTransactionRequest> _sellRequestTransactions;
    private readonly ICryptocurrencyService _cryptocurrencyService;
    private readonly IDiscountService _discountService;
    private readonly IUserLoyaltySettingService _userLoyaltySettingService;
    private readonly DbSet<UserBankAccount> _userBankAccounts;
    private readonly IUserCryptocurrencyWalletService _userCryptocurrencyWalletService;
    private readonly IUserFiatWalletService _userFiatWalletService;
    private readonly AppSettings _settings;
    private readonly DbSet<BankTransactionParameters> _bankTransactionParameters;
    private readonly DbSet<Domains.BankTransactions.BankTransaction> _bankTransactions;

    /// <summary>
    /// Every DbSet field comes from the same context passed to the base class, so entities read
    /// here and changes made by the domain methods are tracked together and saved by a single
    /// SaveChangesAsync.
    /// </summary>
    public SellTransactionRequestService(ApplicationDbContext dbContext,
        ILogger<SellTransactionRequestService> logger,
        ICryptocurrencyService cryptocurrencyService,
        IDiscountService discountService,
        IUserLoyaltySettingService userLoyaltySettingService,
        IOptions<AppSettings> options,
        IUserCryptocurrencyWalletService userCryptocurrencyWalletService,
        IUserFiatWalletService userFiatWalletService) : base(dbContext, logger)
    {
        _settings = options.Value;
        _sellRequestTransactions = _dbContext.Set<SellTransactionRequest>();
        _cryptocurrencyService = cryptocurrencyService;
        _discountService = discountService;
        _userLoyaltySettingService = userLoyaltySettingService;
        _userCryptocurrencyWalletService = userCryptocurrencyWalletService;
        _userBankAccounts = _dbContext.Set<UserBankAccount>();
        _bankTransactionParameters = _dbContext.Set<BankTransactionParameters>();
        _bankTransactions = _dbContext.Set<Domains.BankTransactions.BankTransaction>();
        _userFiatWalletService = userFiatWalletService;
    }
    #endregion

    #region CRUD

    /// <summary>
    /// Eager-loads the transaction request down to its bank transaction parameters, plus the
    /// cryptocurrency, wallets, bank account, price and discount; returns the first match, or null
    /// when nothing matches.
    /// </summary>
    public override async Task<SellTransactionRequest?> GetAsync(Expression<Func<SellTransactionRequest, bool>> predicate, CancellationToken cancellationToken)
    {
        return await _sellRequestTransactions
            .Where(predicate)
            .Include(c => c.TransactionRequest)
             .ThenInclude(c => c.BankTransaction)
             .ThenInclude(c => c.Parameters)
            .Include(c => c.Cryptocurrency)
            .Include(c => c.UserCryptocurrencyWallet)
            .Include(c => c.UserFiatWallet)
            .Include(c => c.UserBankAccount)
            .Include(c => c.PriceHistory)
            .Include(c => c.Discount)
            .FirstOrDefaultAsync(cancellationToken);
    }
    /// <summary>
    /// Uses the same eager loading as GetAsync, then sorts descending and pages: pageNumber 3 with
    /// pageSize 50 skips 100 rows and takes up to 50, while pageNumber 1 skips none.
    /// </summary>
    public override async Task<IEnumerable<SellTransactionRequest>> GetSortedListDESCAsync(Expression<Func<SellTransactionRequest, dynamic>> orderByDesc, Expression<Func<SellTransactionRequest, bool>> predicate, int pageSize = 50, int pageNumber = 1, CancellationToken cancellationToken = default)
    {
        return await _sellRequestTransactions
            .Where(predicate)
            .Include(c => c.TransactionRequest)
             .ThenInclude(c => c.BankTransaction)
             .ThenInclude(c => c.Parameters)
            .Include(c => c.Cryptocurrency)
            .Include(c => c.UserCryptocurrencyWallet)
            .Include(c => c.UserFiatWallet)
            .Include(c => c.UserBankAccount)
            .Include(c => c.PriceHistory)
            .Include(c => c.Discount)
            .OrderByDescending(orderByDesc)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
    }

    #endregion

    #region Create SellRequest
    /// <summary>
    /// مرحله اول ثبت درخواست کاربر برای فروش ارز
    /// </summary>
    /// <param name="model"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<Guid> SellRequestStep1Async(SellRequestDto model, CancellationToken cancellationToken)
    {
        // Loads the cryptocurrency with only its published, non-deleted prices; a missing
        // cryptocurrency ends the request with NotFoundException.
        var crypto = await _cryptocurrencyService.GetAsync(predicate: c => c.Id == model.CryptocurrencyId, c => c.Prices.Where(c => !c.IsDeleted && c.Published), cancellationToken);

        if (crypto == null)
            throw new NotFoundException("این ارز توسط نیلکس پشتیبانی نمیشود.");

        // The first remaining price is taken as the active one; which price comes first depends on
        // the order the cryptocurrency service returns them in.
        var latestActiveCryptocurrencyPrice = crypto.Prices.FirstOrDefault(c => !c.IsDeleted && c.Published);

        if (latestActiveCryptocurrencyPrice == null)
            throw new NotFoundException("این ارز در حال حاضر قیمت فعالی ندارد.");

        // Rejects the request when the client quoted a price other than this active one, so the
        // sale cannot go on at a stale price.
        if (latestActiveCryptocurrencyPrice.Id != model.PriceHistoryId)
            throw new BadRequestException("قیمت این ارز تغییر کرده است.");

        Discount? discount = null;
        // A discount is optional: a blank code skips it, a code that matches no discount throws,
        // and a found discount must still pass the entity's own validation, which may throw.
        if (!string.IsNullOrWhiteSpace(model.DiscountCode))
        {
            discount = await _discountService.GetAsync(c => c.Code == model.DiscountCode, cancellationToken);
            if (discount == null)
                throw new NotFoundException(Pakages.ApiResponses.ResponseMessageId.DiscountKeyNotExist);

            discount.ValidateDiscountCode();
        }

        // The client gives either an amount or a total price; a positive Amount wins and the total
        // is computed from the sell price, e.g. 2 units at 1,500 gives 3,000, otherwise Amount is
        // derived from TotalPrice, e.g. 3,000 / 1,500 gives 2.
        if (model.Amount > 0)
            model.TotalPrice = model.Amount * latestActiveCryptocurrencyPrice.TomanPrice.Sell ?? 0;
        else
            model.Amount = model.TotalPrice / latestActiveCryptocurrencyPrice.TomanPrice.Sell ?? 0;

        // The mapper builds the entity from the adjusted model, the cryptocurrency, the chosen
        // price and the discount, which is null when no code was given.
        var sellRequest = UserModelToEntityMappers.ToEntity(model, crypto, latestActiveCryptocurrencyPrice, discount);

        // AddAsync from the base service stores the new request; its Id is returned so the later
        // steps can find it.
        await this.AddAsync(sellRequest, cancellationToken);

        return sellRequest.Id;
    }
    /// <summary>
    /// مرحله دوم ثیت اطلاعات و پرداخت درخواست فروش ارز دیجیتال با حساب بانکی
    /// </summary>
    /// <param name="id"></param>
    /// <param name="userId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="NotFoundException"></exception>
    public async Task<string> SellRequestStep2SydavoAsync(Guid id, Guid userId, CancellationToken cancellationToken)
    {
        // Finds the request only when it has this Id, belongs to the given user, is still Pending
        // and is not deleted; anything else, including another user's request, ends in
        // NotFoundException.
        var sellRequest = await _sellRequestTransactions
            .Include(c => c.PriceHistory)
            .Include(c => c.Cryptocurrency)
            .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
            .Include(c => c.UserCryptocurrencyWallet)
            .Include(c => c.UserBankAccount)
            .FirstOrDefaultAsync(c => c.Id == id && c.TransactionRequest.UserId == userId && c.TransactionState == TransactionState.Pending && c.IsDeleted == false, cancellationToken);

        if (sellRequest == null)
            throw new NotFoundException("تراکنشی ثبت نشده است...");

        // The loyalty setting is not checked for null and is passed to the entity as found.
        var loyalty = await _userLoyaltySettingService.GetAsync(predicate: c => c.IsDeleted == false && c.Id == userId, cancellationToken);

        // Requires the user's cryptocurrency wallet record for the same cryptocurrency as the
        // request.
        var cryptoWallets = await _userCryptocurrencyWalletService
            .GetAsync(predicate: c => c.UserId == sellRequest.TransactionRequest.UserId && c.IsDeleted == false && c.Cryptocurrency.Id == sellRequest.Cryptocurrency.Id, cancellationToken);
        if (cryptoWallets == null)
            throw new NotFoundException("آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

        // Also requires the user's Toman fiat wallet, which the entity receives along with the
        // crypto wallets.
        var fiatWallet = await _userFiatWalletService.GetAsync(predicate: c => c.UserId == sellRequest.TransactionRequest.UserId && c.IsDeleted == false && c.Wallet.Currency == IranianCurrency.Toman, cancellationToken);
        if (fiatWallet == null)
            throw new NotFoundException("کیف پولی برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

        // The entity applies step 2 itself; the service only gathers the inputs and saves the
        // result.
        sellRequest.Step2SydavoWallet(loyalty, cryptoWallets, fiatWallet);

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Returns the configured redirect URL with its {transaction-id} placeholder replaced by
        // the request Id.
        return _settings.PaymentSetting.RedirectUrl.Replace("{transaction-id}", sellRequest.Id.ToString());
    }
    /// <summary>
    /// مرحله دوم درخواست فروش ارز دیجیتال به حسابی که کاربر ثبت کرده
    /// </summary>
    /// <param name="model"></param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="NotFoundException"></exception>
    public async Task<Guid> SellRequestStep2SelfWalletAsync(SelfWalletSellRequestStep2Dto model, CancellationToken cancellationToken)
    {
        // Same lookup as the Sydavo-wallet step, keyed by the Id and UserId carried in the DTO.
        var sellRequest = await _sellRequestTransactions
            .Include(c => c.PriceHistory)
            .Include(c => c.Cryptocurrency)
            .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
            .Include(c => c.UserCryptocurrencyWallet)
            .Include(c => c.UserBankAccount)
            .FirstOrDefaultAsync(c => c.Id == model.Id && c.TransactionRequest.UserId == model.UserId && c.TransactionState == TransactionState.Pending && c.IsDeleted == false, cancellationToken);

        if (sellRequest == null)
            throw new NotFoundException("تراکنشی ثبت نشده است...");

        var loyalty = await _userLoyaltySettingService.GetAsync(predicate: c => c.IsDeleted == false && c.Id == model.UserId, cancellationToken);

        var cryptoWallets = await _userCryptocurrencyWalletService
            .GetAsync(predicate: c => c.UserId == sellRequest.TransactionRequest.UserId && c.IsDeleted == false && c.Cryptocurrency.Id == sellRequest.Cryptocurrency.Id, cancellationToken);
        if (cryptoWallets == null)
            throw new NotFoundException("آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

        // Reuses a wallet already in the user's record when both network standard and address
        // match; otherwise builds a new wallet value object whose memo flag is true only when
        // Memo1 is non-blank.
        var userWallet = cryptoWallets.Wallets.FirstOrDefault(c => c.Standard == model.Wallet.NetworkStandard && c.Address == model.Wallet.Address) ?? CryptocurrencyWalletValueObject.Create(model.Wallet.Address,
            model.Wallet.NetworkStandard,
               !string.IsNullOrWhiteSpace(model.Wallet.Memo1),
               model.Wallet.Memo1,
               model.Wallet.Memo2);

        // The Txid given by the user is handed to the entity together with the chosen wallet and
        // the loyalty setting.
        sellRequest.Step2SelfWallet(loyalty, cryptoWallets, userWallet, model.Txid);

        // Persists the changes the entity made and returns the same request Id.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return sellRequest.Id;
    }

    #endregion

    #region Verify Request

    /// <summary>
    /// تایید پرداخت با ولت
    /// </summary>
    /// <param name="id"></param>
    /// <param name="userId"></param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="NotFoundException"></exception>
    public async Task VerifySelfWalletAsync(Guid id, Guid userId, CancellationToken cancellationToken)
    {
        // Only a Pending, non-deleted request belonging to this user can be verified; otherwise
        // NotFoundException is thrown.
        var sellRequest = await _sellRequestTransactions
            .Include(c => c.PriceHistory)
            .Include(c => c.Cryptocurrency)
            .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
            .Include(c => c.UserCryptocurrencyWallet)
            .Include(c => c.UserBankAccount)
            .FirstOrDefaultAsync(c => c.Id == id && c.TransactionRequest.UserId == userId && c.TransactionState == TransactionState.Pending && c.IsDeleted == false, cancellationToken);

        if (sellRequest == null)
            throw new NotFoundException("تراکنشی ثبت نشده است...");

        // Verification needs the user's Toman fiat wallet; without it NotFoundException is thrown
        // before the entity is touched.
        var fiatWallet = await _userFiatWalletService.GetAsync(predicate: c => c.UserId == sellRequest.TransactionRequest.UserId && c.IsDeleted == false && c.Wallet.Currency == IranianCurrency.Toman, cancellationToken);
        if (fiatWallet == null)
            throw new NotFoundException("کیف پولی برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

        sellRequest.VerifyTransaction(fiatWallet);

        // Saves whatever VerifyTransaction changed on the tracked entities.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    #endregion
}
