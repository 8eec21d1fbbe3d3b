/*
 * Exposes authenticated HTTP endpoints under api/v2/cryptocurrencies to list and read
 * cryptocurrencies with their recent prices, create one, append a price and read one network's
 * fees. Each action first turns a null ApplicationContext or UserInfo into UnauthorizedException,
 * then delegates to ICryptocurrencyService and maps results with ToUserModel. Soft-deleted rows
 * are filtered out through IsDeleted, and missing records become NotFoundException instead of a
 * null body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Dtos.TransactionRequests;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.Cryptocurrencies;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.Cryptocurrencies;

[Route("api/v2/cryptocurrencies")]
[ApiController]
[Authorize]
public class CryptocurrencyController : SydavoBaseController
{
    private readonly ICryptocurrencyService _cryptocurrencyService;

    public CryptocurrencyController(IApplicationContextFactory applicationContextFactory,
                                    ILogger<CryptocurrencyController> logger,
                                    ICryptocurrencyService cryptocurrencyService) : base(applicationContextFactory, logger)
    {
        _cryptocurrencyService = cryptocurrencyService;
    }

    [HttpGet]
    public async Task<IEnumerable<GetCryptocurrencyDto>> GetAllAsync(CancellationToken cancellationToken)
    {
        // The null-conditional makes a missing ApplicationContext fail the same way as a missing
        // UserInfo, so both stop the request before any service call.
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        // The second argument narrows the loaded Prices to non-deleted entries created on or after
        // midnight one month back; on 31 March, DateTime.Today.AddMonths(-1) gives 28 or 29
        // February, so the window starts at that midnight.
        var cryptocurrencies =
            await _cryptocurrencyService.GetListAsync<IEnumerable<CryptocurrencyPriceHistory>>(
                predicate: c => !c.IsDeleted,
                c => c.Prices.Where(p => !p.IsDeleted && p.CreatedDateTime >= DateTime.Today.AddMonths(-1)),
                cancellationToken: cancellationToken);

        return cryptocurrencies.ToUserModel();
    }

    [HttpGet("{id}")]
    public async Task<GetCryptocurrencyDto> GetAsync(int id, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var cryptocurrency =
            await _cryptocurrencyService.GetAsync<IEnumerable<CryptocurrencyPriceHistory>>(
                predicate: b => !b.IsDeleted
                             && b.Id == id,
                c => c.Prices.Where(p => !p.IsDeleted && p.CreatedDateTime >= DateTime.Today.AddMonths(-1)),
                cancellationToken: cancellationToken);

        // GetAsync yields null when no non-deleted row has this id, and that case is turned into a
        // NotFoundException.
        if (cryptocurrency == null)
            throw new NotFoundException("این ارز پیدا نشد...");

        return cryptocurrency.ToUserModel();
    }

    [HttpPost]
    public async Task CreateAsync(CreateCryptocurrencyDto model, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        await _cryptocurrencyService.AddAsync(model.ToEntity(), cancellationToken: cancellationToken);
    }

    [HttpPost("{id}/price")]
    public async Task AddPriceAsync(int id, AddCryptocurrencyPriceDto model, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        // The route id and the DTO are passed straight to AddPriceAsync, with no lookup of the
        // cryptocurrency in this action.
        await _cryptocurrencyService.AddPriceAsync(id, model, cancellationToken: cancellationToken);
    }

    [HttpGet("fees/{id}/{standard}/standard")]
    public async Task<NetworkFeeDto> GetFeesAsync(int id, CryptoNetworkStandard standard, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var cryptocurrency =
            await _cryptocurrencyService.GetAsync(predicate: b => !b.IsDeleted
                                                                && b.Id == id,
                                                  cancellationToken: cancellationToken);

        if (cryptocurrency == null)
            throw new NotFoundException("این ارز توسط صرافی نمونه پشتیبانی نمی\u200Cشود...");

        // Takes the first wallet that is both active and on the requested standard, so a currency
        // whose only wallet for this standard is inactive gets the second NotFoundException.
        var wallet = cryptocurrency.Wallets.FirstOrDefault(c=>c.Standard == standard && c.IsActive);

        if (wallet == null)
            throw new NotFoundException("این استاندارد توسط صرافی نمونه پشتیبانی نمی\u200Cشود...");

        // Deposit fee, withdraw fee and transfer interval come from the chosen wallet, while the
        // internal fee comes from the cryptocurrency itself and is the same for every standard.
        return new NetworkFeeDto
               {
                   DepositFee = wallet.DepositFee,
                   IntenalFee = cryptocurrency.InternalFee,
                   TransferInterval = wallet.TransferInterval,
                   WithdrawFee = wallet.WithdrawFee
               };
    }
}
