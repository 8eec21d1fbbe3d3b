/*
 * Records a user's request to withdraw cryptocurrency to one of their own registered addresses.
 * WithdrawAsync checks that a destination address was given. It loads the non-deleted
 * cryptocurrency with its prices and the user's non-deleted wallet for it. It then requires the
 * given address and network standard to match an entry in that wallet's Wallets collection. Only
 * then does it build the request through the domain factory, save it and return its id. Any failed
 * check throws before anything is written.
 */
using Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Dtos.Commons;
using Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Exceptions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Sydavo.ApplicationSertvices.TransactionRequests.CryptocurrencyTransfers;

public class WithdrawCryptocurrencyTransactionRequestService : BaseService<WithdrawCryptocurrencyTransactionRequest, Guid, WithdrawCryptocurrencyTransactionRequestService>, IWithdrawCryptocurrencyTransactionRequestService
{
    private readonly AppSettings _settings;

    private readonly UserManager<SydavoUser> _userManager;

    private readonly DbSet<UserCryptocurrencyWallet> _userCryptocurrencyWallets;

    private readonly DbSet<Cryptocurrency> _cryptocurrencies;

    private readonly DbSet<WithdrawCryptocurrencyTransactionRequest> _withdrawCryptocurrencyTransactionRequests;

    public WithdrawCryptocurrencyTransactionRequestService(ApplicationDbContext dbContext, ILogger<WithdrawCryptocurrencyTransactionRequestService> logger, IOptions<AppSettings> options, UserManager<SydavoUser> userManager) : base(dbContext, logger)
    {
        _userManager = userManager;
        _settings = options.Value;
        _withdrawCryptocurrencyTransactionRequests = _dbContext.Set<WithdrawCryptocurrencyTransactionRequest>();
        _userCryptocurrencyWallets = _dbContext.Set<UserCryptocurrencyWallet>();
        _cryptocurrencies = _dbContext.Set<Cryptocurrency>();
    }

    public async Task<Guid> WithdrawAsync(WithdrawCryptocurrencyDto model, CancellationToken cancellationToken)
    {
        // The destination address must be non-blank. This check reads model.Wallet directly, so
        // the DTO is expected to carry a Wallet object.
        if (string.IsNullOrWhiteSpace(model.Wallet.Address))
        {
            throw new Pakages.Exceptions.BadRequestException("آدرس کیف پول ضروری است...");
        }

        // Prices are eagerly loaded with the cryptocurrency, and a soft-deleted cryptocurrency
        // counts as unsupported.
        var crypto = await _cryptocurrencies.Include(c => c.Prices).FirstOrDefaultAsync(c => c.Id == model.CryptocurrencyId && !c.IsDeleted);

        if (crypto is null)
        {
            throw new NotFoundException("این رمزارز توسط ارزانو پشتیبانی نمی شود.");
        }
        
        // If several non-deleted wallets match this user and cryptocurrency, the first one
        // returned is used.
        var userCryptocurrencyWallet = await _userCryptocurrencyWallets.FirstOrDefaultAsync(c => !c.IsDeleted && c.UserId == model.UserId && c.Cryptocurrency.Id == model.CryptocurrencyId, cancellationToken);
        if (userCryptocurrencyWallet is null)
        {

            throw new NotFoundException("آدرس والتی برای این رمزارز در ارزانو برای شما ثبت نشده است.");
        }

        // Both the address and the network standard must match. The same address registered under
        // another standard is therefore not accepted.
        var wallet = userCryptocurrencyWallet.Wallets.FirstOrDefault(c => c.Address == model.Wallet.Address && c.Standard == model.Wallet.NetworkStandard);
        if (wallet is null)
        {
            throw new NotFoundException("آدرس ولت ثبت نشده است");
        }

        // The matched registered wallet entry is passed to Create, not the raw address from the
        // request. A missing UserId falls back to Guid.Empty, and a missing Amount falls back to
        // its default.
        WithdrawCryptocurrencyTransactionRequest withdraw = WithdrawCryptocurrencyTransactionRequest.Create(crypto, userCryptocurrencyWallet, model.UserId ?? Guid.Empty, model.Amount.GetValueOrDefault(), wallet);

        await _withdrawCryptocurrencyTransactionRequests.AddAsync(withdraw, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return withdraw.Id;
    }
}
