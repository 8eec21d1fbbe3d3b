using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.CryptocurrencyWallets;

public class UserCryptocurrencyWalletService : BaseService<UserCryptocurrencyWallet, Guid, UserCryptocurrencyWalletService>, IUserCryptocurrencyWalletService
{
    private readonly DbSet<UserCryptocurrencyWallet> _userCryptocurrencyWallet;

    #region constructors
    public UserCryptocurrencyWalletService(
        ApplicationDbContext dbContext,
        ILogger<UserCryptocurrencyWalletService> logger)
        : base(dbContext, logger)
    {
        _userCryptocurrencyWallet = dbContext.Set<UserCryptocurrencyWallet>();
    }
    #endregion

    #region Main methods
    public override async Task AddAsync(UserCryptocurrencyWallet item, CancellationToken cancellationToken)
    {
        if (await _userCryptocurrencyWallet.AnyAsync(c => c.UserId == item.UserId && c.Cryptocurrency.Id == item.Cryptocurrency.Id && !c.IsDeleted))
        {
            var contMixed = await _userCryptocurrencyWallet.Include(c => c.Wallets).FirstOrDefaultAsync(c => c.UserId == item.UserId && c.Cryptocurrency.Id == item.Cryptocurrency.Id && !c.IsDeleted);

            foreach (var w in item.Wallets)
            {
                if (!contMixed.Wallets.Any(c => c.Address == w.Address))
                {
                    contMixed.AddWallet(w.Address, w.Standard, w.HasMemo, w.Memo1, w.Memo2, w.DepositFee, w.WithdrawFee, w.TransferInterval);
                }
                else
                {
                    var oldWallet = contMixed.Wallets.FirstOrDefault(c => c.Address == w.Address);
                    oldWallet!.Standard = w.Standard;
                    oldWallet.HasMemo = w.HasMemo;
                    oldWallet.Memo1 = w.Memo1;
                    oldWallet.Memo2 = w.Memo2;
                    oldWallet.IsActive = w.IsActive;
                    oldWallet.DepositFee = w.DepositFee;
                    oldWallet.WithdrawFee = w.WithdrawFee;
                    oldWallet.TransferInterval = w.TransferInterval;
                }
            }

            if (!contMixed.Published) contMixed.UnArchive();
            if (contMixed.IsDeleted) contMixed.UnDelete();
            if (!contMixed.IsDeleted && contMixed.Published) contMixed.Update();

            await UpdateAsync(contMixed, cancellationToken);
        }
        else
        {
            await base.AddAsync(item, cancellationToken);
        }
    }

    public async Task DeleteWalletAddressAsync(Guid id, Guid userId, string address,
        CancellationToken cancellationToken)
    {
        var wallet = await _userCryptocurrencyWallet
            .Include(c => c.Wallets)
            .FirstOrDefaultAsync(c => c.UserId == userId && c.Id == id && !c.IsDeleted);

        if (wallet == null) throw new NotFoundException("چنین ولتی وجود ندارد...");
        wallet.RemoveWallet(address);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    #endregion
}
