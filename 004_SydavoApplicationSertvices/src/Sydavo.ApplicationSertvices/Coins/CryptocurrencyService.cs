/*
 * Manages cryptocurrencies and their prices. When a coin is added, a wallet record for that coin
 * is also created for every user through the user wallet service, which merges the record into any
 * existing one for the same user and coin. Adding a price loads a coin that is not deleted,
 * together with its price list, lets the domain object append the price, and then saves the coin.
 */
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Infrastructures.Commons;
using Sydavo.Mappers.Cryptocurrencies;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Exceptions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.Coins
{
    public class CryptocurrencyService : BaseService<Cryptocurrency, int, CryptocurrencyService>, ICryptocurrencyService
    {
        private readonly UserManager<SydavoUser> _userManager;

        private readonly IUserCryptocurrencyWalletService
            _userCryptocurrencyWalletService;

        #region Constructors
        public CryptocurrencyService(
            ApplicationDbContext dbContext,
            ILogger<CryptocurrencyService> logger, IUserCryptocurrencyWalletService userCryptocurrencyWalletService,
            UserManager<SydavoUser> userManager)
            : base(dbContext, logger)
        {
            _userCryptocurrencyWalletService = userCryptocurrencyWalletService;
            _userManager = userManager;
        }
        #endregion

        #region Main methods
        public override async Task AddAsync(Cryptocurrency crypto, CancellationToken cancellationToken)
        {
            // The coin is stored first so that each wallet created below refers to a coin that
            // already exists.
            await base.AddAsync(crypto, cancellationToken);
            // Every user is loaded into memory, and each user gets one wallet call in turn, so the
            // work grows with the number of users.
            var users = await _userManager.Users.ToListAsync(cancellationToken);
            foreach (var user in users)
            {
                var userCryptoWallet = UserCryptocurrencyWallet.Create(user.Id, crypto);
                await _userCryptocurrencyWalletService.AddAsync(userCryptoWallet, cancellationToken);
            }
        }

        public async Task AddPriceAsync(int cryptoId, AddCryptocurrencyPriceDto model, CancellationToken cancellationToken)
        {
            // Prices are included so that AddPrice works on the full loaded collection. A deleted
            // coin is treated the same as a missing one.
            var existCrypto = await GetAsync((c) => c.Id == cryptoId && !c.IsDeleted, c => c.Prices, cancellationToken);
            if (existCrypto == null)
                throw new NotFoundException("این ارز وجود ندارد...");

            // How the new price is checked and added is decided inside the domain entity. This
            // method only persists the result.
            existCrypto.AddPrice(model);
            await UpdateAsync(existCrypto, cancellationToken);
        }
        #endregion
    }

}
