/*
 * Serves buy transaction requests from the database through a generic base service that owns the
 * EF Core context and logger. The constructor stores the collaborating services and settings and
 * resolves three entity sets from that shared context. Both query overrides filter buy requests by
 * a caller-supplied predicate and eager-load the same related entities. One returns a single match
 * and the other a page sorted in descending order.
 */
using Sydavo.Contracts.Accounts;
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Discounts;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Sydavo.Dtos.Commons;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;

public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>, IBuyTransactionRequestService
{

    #region FIELDS
    private readonly AppSettings _settings;
    private readonly ICryptocurrencyService _cryptocurrencyService;
    private readonly IUserCryptocurrencyWalletService _userCryptocurrencyWalletService;
    private readonly IUserFiatWalletService _userFiatWalletService;
    private readonly IDiscountService _discountService;
    private readonly IUserLoyaltySettingService _userLoyaltySettingService;
    private readonly IUserBankAccountService _userBankAccountService;
    private readonly IPaymentProvider _paymentProvider;
    private readonly IBankTransactionService _bankTransactionService;
    private readonly IAccountService _accountService;

    /// <summary>
    /// All three sets come from the same context the base class holds, so entities loaded through
    /// any of them are tracked by that one context.
    /// </summary>
    private readonly DbSet<BuyTransactionRequest> _buyRequestTransactions;
    private readonly DbSet<BankTransactionParameters> _bankTransactionParameters;
    private readonly DbSet<BankTransaction> _bankTransactions;

    #endregion

    #region CTOR
    public BuyTransactionRequestService(
        ApplicationDbContext dbContext,
        ILogger<BuyTransactionRequestService> logger,
        ICryptocurrencyService cryptocurrencyService,
        IUserLoyaltySettingService userLoyaltySettingService,
        IPaymentProvider paymentProvider,
        IBankTransactionService bankTransactionService,
        IAccountService accountService,
        IUserBankAccountService userBankAccountService,
        IOptions<AppSettings> options,
        IUserCryptocurrencyWalletService userCryptocurrencyWalletService,
        IUserFiatWalletService userFiatWalletService,
        IDiscountService discountService) : base(dbContext, logger)
    {
        // Options are read once here, so the service keeps the settings value it received at
        // construction.
        _settings = options.Value;
        _cryptocurrencyService = cryptocurrencyService;
        _userLoyaltySettingService = userLoyaltySettingService;
        _paymentProvider = paymentProvider;
        _bankTransactionService = bankTransactionService;
        _accountService = accountService;
        _userBankAccountService = userBankAccountService;
        _userCryptocurrencyWalletService = userCryptocurrencyWalletService;
        _userFiatWalletService = userFiatWalletService;
        // The base constructor runs before this body, and these lines rely on it having assigned
        // _dbContext.
        _buyRequestTransactions = _dbContext.Set<BuyTransactionRequest>();
        _bankTransactionParameters = _dbContext.Set<BankTransactionParameters>();
        _bankTransactions = _dbContext.Set<BankTransaction>();
        _discountService = discountService;
    }

    #endregion

    #region IMPLEMENT

    /// <summary>
    /// Returns the first request matching the predicate, or null when none does, with its
    /// transaction request, bank transaction and parameters loaded through the nested ThenInclude
    /// chain, plus the cryptocurrency, both wallets, bank account, price history and discount. No
    /// ordering is applied, so when several rows match, the database decides which one comes back.
    /// </summary>
    public override async Task<BuyTransactionRequest> GetAsync(System.Linq.Expressions.Expression<Func<BuyTransactionRequest, bool>> predicate, CancellationToken cancellationToken)
    {
        return await _buyRequestTransactions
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
    /// Loads the same related entities as GetAsync, then sorts descending by the given key before
    /// paging, so each page is a slice of the sorted result. The skip count is (pageNumber - 1) *
    /// pageSize: with the defaults, page 1 skips 0 and takes 50 rows, and page 3 skips 100 and
    /// returns rows 101 to 150. A page past the end gives an empty list.
    /// </summary>
    public override async Task<IEnumerable<BuyTransactionRequest>> GetSortedListDESCAsync(System.Linq.Expressions.Expression<Func<BuyTransactionRequest, object>> orderByDesc, System.Linq.Expressions.Expression<Func<BuyTransactionRequest, bool>> predicate, int pageSize = 50, int pageNumber = 1, CancellationToken cancellationToken = default)
    {
        return await _buyRequestTransactions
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

}
