/*
 * Extends IBaseService for Cryptocurrency entities keyed by int, adding an asynchronous call that
 * applies a price DTO to the cryptocurrency chosen by cryptoId.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Pakages.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.Cryptocurrencies
{
    public interface ICryptocurrencyService : IBaseService<Cryptocurrency, int>
    {
        Task AddPriceAsync(int cryptoId, AddCryptocurrencyPriceDto model, CancellationToken cancellationToken);

    }
}
