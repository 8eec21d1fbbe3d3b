/*
 * Serves authenticated endpoints under api/v2/wallet/cryptocurrencies that let the calling user
 * list, read and create their cryptocurrency wallets and list or delete wallet addresses. Every
 * wallet query combines !IsDeleted with UserId equal to the id from ApplicationContext.UserInfo
 * and asks the service to include the related Cryptocurrency through its second argument. Creation
 * first resolves the currency through ICryptocurrencyService, so the new entity is built from an
 * existing, non-deleted currency. Results are mapped with ToUserModel, and address lookups flatten
 * each wallet's UserWallets by network standard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Dtos.Commons;
using Sydavo.Dtos.CryptocurrencyWallets;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.CryptocurrencyWallets;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.CryptocurrencyWallets;

[Route("api/v2/wallet/cryptocurrencies")]
[ApiController]
[Authorize]
public class UserCryptocurrencyWalletController : SydavoBaseController
{
    /// <summary>
    /// The wallet service handles user-scoped reads, creation and address deletion, and the
    /// cryptocurrency service is used only by CreateAsync to check the currency id.
    /// </summary>
    private readonly IUserCryptocurrencyWalletService _userCryptocurrencyWalletService;
    private readonly ICryptocurrencyService _cryptocurrencyService;
    public UserCryptocurrencyWalletController(IApplicationContextFactory applicationContextFactory,
                                              ILogger<UserCryptocurrencyWalletController> logger,
                                              IUserCryptocurrencyWalletService userCryptocurrencyWalletService,
                                              ICryptocurrencyService cryptocurrencyService) : base(applicationContextFactory,
                                                                                                   logger)
    {
        _userCryptocurrencyWalletService = userCryptocurrencyWalletService;
        _cryptocurrencyService = cryptocurrencyService;
    }

    [HttpGet]
    public async Task<IEnumerable<GetUserCryptocurrencyWalletDto>> GetAllAsync(CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        // The id is captured in a local so the predicate compares each row's UserId against this
        // caller only.
        var userId = ApplicationContext?.UserInfo?.Id;
        // c => c.Cryptocurrency asks the service to load each wallet's currency along with the
        // wallet before the list is mapped.
        var wallets = await _userCryptocurrencyWalletService.GetListAsync<Cryptocurrency>(
                            predicate: c => !c.IsDeleted && c.UserId == userId, c => c.Cryptocurrency,
                            cancellationToken: cancellationToken);

        return wallets.ToUserModel();
    }

    [HttpGet("{id}")]
    public async Task<GetUserCryptocurrencyWalletDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;
        var wallet = await _userCryptocurrencyWalletService.GetAsync<Cryptocurrency>(
                         predicate: b => !b.IsDeleted && b.Id == id && b.UserId == userId, c =>
                             c.Cryptocurrency, cancellationToken: cancellationToken);

        // A wallet that exists but belongs to another user is excluded by the predicate, so it is
        // reported as not found just like an unknown id.
        if (wallet == null)
            throw new NotFoundException("این کیف پول پیدا نشد...");

        return wallet.ToUserModel();
    }

    [HttpPost]
    public async Task CreateAsync(CreateUserCryptocurrencyWalletDto model, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;
        // The currency must exist and not be soft-deleted before a wallet is created for it;
        // otherwise NotFoundException is thrown and nothing is added.
        var cryptocurrency =
            await _cryptocurrencyService.GetAsync(predicate: b => !b.IsDeleted && b.Id == model.CryptocurrencyId,
                                                  cancellationToken: cancellationToken);

        if (cryptocurrency == null)
            throw new NotFoundException("ارز پیدا نشد...");

        // Stamps the caller's id onto the DTO before mapping, and .Value throws
        // InvalidOperationException if UserInfo.Id is null. ToEntity gets the loaded
        // cryptocurrency, not only its id.
        model.SetUserId(userId!.Value);
        await _userCryptocurrencyWalletService.AddAsync(model.ToEntity(cryptocurrency),
                                                            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// With no route template on HttpDelete, the simple parameters id and address are bound from
    /// the query string under ApiController conventions.
    /// </summary>
    [HttpDelete]
    public async Task DeleteAddressAsync(Guid id, string address, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;
        // Reads the wallet scoped to this caller, discards the result, then hands the wallet id,
        // caller id and address to DeleteWalletAddressAsync.
        _ = await _userCryptocurrencyWalletService.GetAsync<Cryptocurrency>(
                predicate: b => !b.IsDeleted && b.Id == id && b.UserId == userId, c => c.Cryptocurrency,
                cancellationToken: cancellationToken);

        await _userCryptocurrencyWalletService.DeleteWalletAddressAsync(id, userId!.Value, address,
                                                                        cancellationToken: cancellationToken);
    }

    [HttpGet("{cryptoId}/crypto/{networkStandard}/network")]
    public async Task<IEnumerable<CryptocurrencyWalletAddressDto>> GetAddressesAsync(int         cryptoId,
                                                                                      CryptoNetworkStandard
                                                                                          networkStandard,
                                                                                      CancellationToken
                                                                                          cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;
        // Filters on the currency's Id through the navigation property, so every non-deleted
        // wallet the caller holds for that currency is returned, possibly more than one.
        var wallets = await _userCryptocurrencyWalletService.GetListAsync<Cryptocurrency>(
                          predicate: c => !c.IsDeleted && c.UserId == userId && c.Cryptocurrency.Id == cryptoId,
                          c => c.Cryptocurrency, cancellationToken: cancellationToken);

        // Maps first, then flattens each wallet DTO's UserWallets and keeps only entries whose
        // Standard matches; two wallets with addresses on two standards each yield only the
        // addresses on networkStandard, and no match yields an empty sequence.
        return wallets.ToUserModel().SelectMany(c => c.UserWallets.Where(d => d.Standard == networkStandard));
    }
}
