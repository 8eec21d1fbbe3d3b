/*
 * Extends IBaseService for SellTransactionRequest entities keyed by Guid with a two-step sell.
 * Step 1 takes a SellRequestDto and returns a Guid. Step 2 either targets the Sydavo wallet,
 * returning a string, or the user's own wallet, returning a Guid.
 */
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Pakages.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.TransactionRequests.Dealings
{
    public interface ISellTransactionRequestService : IBaseService<SellTransactionRequest, Guid>
    {
        Task<Guid> SellRequestStep1Async(SellRequestDto model, CancellationToken cancellationToken);

        Task<string> SellRequestStep2SydavoAsync(Guid id, Guid userId, CancellationToken cancellationToken);

        Task<Guid> SellRequestStep2SelfWalletAsync(SelfWalletSellRequestStep2Dto model, CancellationToken cancellationToken);

        /// <summary>
        /// Takes the same id and userId pair as SellRequestStep2SydavoAsync but returns no value.
        /// </summary>
        Task VerifySelfWalletAsync(Guid id, Guid userId, CancellationToken cancellationToken);

    }
}
