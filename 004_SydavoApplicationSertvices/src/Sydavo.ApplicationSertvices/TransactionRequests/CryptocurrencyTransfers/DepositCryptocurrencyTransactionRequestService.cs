/*
 * Records a user's report of a cryptocurrency deposit, identified by its blockchain transaction
 * id. DepositAsync first checks the TXID. It then loads the non-deleted cryptocurrency with its
 * prices and the user's non-deleted wallet for that cryptocurrency. Only when both exist does it
 * build the request through the domain factory, save it with a single SaveChangesAsync and return
 * the new id. Each failed check throws before anything is written.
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

public class DepositCryptocurrencyTransactionRequestService : BaseService<DepositCryptocurrencyTransactionRequest, Guid, DepositCryptocurrencyTransactionRequestService>, IDepositCryptocurrencyTransactionRequestService
{
    private readonly AppSettings _settings;

    private readonly UserManager<SydavoUser> _userManager;

    private readonly DbSet<UserCryptocurrencyWallet> _userCryptocurrencyWallets;

    private readonly DbSet<Cryptocurrency> _cryptocurrencies;

    private readonly DbSet<DepositCryptocurrencyTransactionRequest> _depositCryptocurrencyTransactionRequests;

    public DepositCryptocurrencyTransactionRequestService(ApplicationDbContext dbContext, ILogger<DepositCryptocurrencyTransactionRequestService> logger, IOptions<AppSettings> options, UserManager<SydavoUser> userManager) : base(dbContext, logger)
    {
        _settings = options.Value;
        _userManager = userManager;
        _depositCryptocurrencyTransactionRequests = _dbContext.Set<DepositCryptocurrencyTransactionRequest>();
        _userCryptocurrencyWallets = _dbContext.Set<UserCryptocurrencyWallet>();
        _cryptocurrencies = _dbContext.Set<Cryptocurrency>();
    }

    public async Task<Guid> DepositAsync(DepositCryptocurrencyDto model, CancellationToken cancellationToken)
    {
        // Null, empty and whitespace-only TXIDs are all rejected here, before any database query
        // runs.
        if (string.IsNullOrWhiteSpace(model.Txid))
        {
            throw new Pakages.Exceptions.BadRequestException("TXID ضروری است...");
        }

        // Prices are eagerly loaded so they are present on the entity handed to Create. A
        // soft-deleted cryptocurrency is reported the same way as an unknown one.
        var crypto = await _cryptocurrencies.Include(c => c.Prices).FirstOrDefaultAsync(c => c.Id == model.CryptocurrencyId && !c.IsDeleted);
        if (crypto is null)
        {
            throw new NotFoundException("این رمزارز توسط ارزانو پشتیبانی نمی شود.");
        }

        // The wallet is matched through the Cryptocurrency navigation's Id. If several non-deleted
        // wallets match, the first one returned is used.
        var userCryptocurrencyWallet = await _userCryptocurrencyWallets.FirstOrDefaultAsync(c => !c.IsDeleted && c.UserId == model.UserId && c.Cryptocurrency.Id == model.CryptocurrencyId, cancellationToken);
        if (userCryptocurrencyWallet is null)
        {
            throw new NotFoundException("آدرس والتی برای این رمزارز در ارزانو برای شما ثبت نشده است.");
        }

        // A missing UserId falls back to Guid.Empty, and a missing Amount or NetworkStandard
        // becomes its type's default. This method itself does not reject an absent amount or
        // standard.
        DepositCryptocurrencyTransactionRequest deposit = DepositCryptocurrencyTransactionRequest.Create(crypto, userCryptocurrencyWallet, model.UserId ?? Guid.Empty, model.Amount.GetValueOrDefault(), model.Txid, model.NetworkStandard.GetValueOrDefault());

        await _depositCryptocurrencyTransactionRequests.AddAsync(deposit, cancellationToken);
        // The request is added and saved in one call, and the Id returned below is read from the
        // entity after that save.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return deposit.Id;
    }
}
