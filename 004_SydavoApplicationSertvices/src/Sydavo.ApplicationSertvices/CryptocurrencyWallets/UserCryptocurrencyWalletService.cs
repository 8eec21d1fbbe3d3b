/*
 * Stores each user's wallet record for one cryptocurrency, with a list of wallet addresses inside
 * it. Adding works as an upsert. If a record that is not deleted already exists for the same user
 * and coin, the incoming addresses are merged into it. Otherwise a new record is inserted.
 * Deleting removes a single address from a record that belongs to the given user.
 */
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
        // A record counts as existing only if it matches on both user and coin id and is not
        // deleted. The full record is then fetched again with its Wallets included.
        if (await _userCryptocurrencyWallet.AnyAsync(c => c.UserId == item.UserId && c.Cryptocurrency.Id == item.Cryptocurrency.Id && !c.IsDeleted))
        {
            var userCryptocurrencyWallet = await _userCryptocurrencyWallet.Include(c => c.Wallets).FirstOrDefaultAsync(c => c.UserId == item.UserId && c.Cryptocurrency.Id == item.Cryptocurrency.Id && !c.IsDeleted);

            // Wallets are matched by Address. A new address is appended, while a known address has
            // its fields overwritten. Addresses that appear only in the stored record are left
            // unchanged.
            foreach (var wallet in item.Wallets)
            {
                if (!userCryptocurrencyWallet.Wallets.Any(c => c.Address == wallet.Address))
                {
                    userCryptocurrencyWallet.AddWallet(wallet.Address, wallet.Standard, wallet.HasMemo, wallet.Memo1, wallet.Memo2, wallet.DepositFee, wallet.WithdrawFee, wallet.TransferInterval);
                }
                else
                {
                    // This match cannot be null, because the Any check just above found the same
                    // address.
                    var oldWallet = userCryptocurrencyWallet.Wallets.FirstOrDefault(c => c.Address == wallet.Address);
                    oldWallet!.Standard = wallet.Standard;
                    oldWallet.HasMemo = wallet.HasMemo;
                    oldWallet.Memo1 = wallet.Memo1;
                    oldWallet.Memo2 = wallet.Memo2;
                    // IsActive is copied only when an existing address is updated. AddWallet does
                    // not receive it.
                    oldWallet.IsActive = wallet.IsActive;
                    oldWallet.DepositFee = wallet.DepositFee;
                    oldWallet.WithdrawFee = wallet.WithdrawFee;
                    oldWallet.TransferInterval = wallet.TransferInterval;
                }
            }

            // Merging into an unpublished record also republishes it through UnArchive.
            if (!userCryptocurrencyWallet.Published) userCryptocurrencyWallet.UnArchive();
            if (userCryptocurrencyWallet.IsDeleted) userCryptocurrencyWallet.UnDelete();
            if (!userCryptocurrencyWallet.IsDeleted && userCryptocurrencyWallet.Published) userCryptocurrencyWallet.Update();

            // One update saves both the merged addresses and the state changes made above.
            await UpdateAsync(userCryptocurrencyWallet, cancellationToken);
        }
        else
        {
            await base.AddAsync(item, cancellationToken);
        }
    }

    public async Task DeleteWalletAddressAsync(Guid id, Guid userId, string address,
        CancellationToken cancellationToken)
    {
        // The record must match both the id and the user, so a caller can only remove addresses
        // from that user's own record.
        var wallet = await _userCryptocurrencyWallet
            .Include(c => c.Wallets)
            .FirstOrDefaultAsync(c => c.UserId == userId && c.Id == id && !c.IsDeleted);

        if (wallet == null) throw new NotFoundException("چنین ولتی وجود ندارد...");
        // How an unknown address is handled is decided inside RemoveWallet. The change is saved
        // directly through the context.
        wallet.RemoveWallet(address);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    #endregion
}
