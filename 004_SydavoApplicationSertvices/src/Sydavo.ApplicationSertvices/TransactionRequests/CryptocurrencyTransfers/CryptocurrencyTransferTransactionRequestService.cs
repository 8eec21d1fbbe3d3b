/*
 * Provides reads of cryptocurrency transfer requests through BaseService. It overrides only the
 * descending sorted, paged list query, so that each request it returns comes with its
 * Cryptocurrency loaded.
 */
using Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace Sydavo.ApplicationSertvices.TransactionRequests.CryptocurrencyTransfers;

public class CryptocurrencyTransferTransactionRequestService : BaseService<CryptocurrencyTransferTransactionRequest, Guid, CryptocurrencyTransferTransactionRequestService>, ICryptocurrencyTransferTransactionRequestService
{
    public CryptocurrencyTransferTransactionRequestService(ApplicationDbContext dbContext, ILogger<CryptocurrencyTransferTransactionRequestService> logger) : base(dbContext, logger)
    {
    }

    public override async Task<IEnumerable<CryptocurrencyTransferTransactionRequest>> GetSortedListDESCAsync(Expression<Func<CryptocurrencyTransferTransactionRequest, object>> orderByDesc, Expression<Func<CryptocurrencyTransferTransactionRequest, bool>> predicate, int pageSize = 50, int pageNumber = 1, CancellationToken cancellationToken = default)
    {
        // The query filters, then sorts, then pages, so each page is cut from the sorted matches.
        // pageNumber is 1-based: pageSize 50 with pageNumber 3 skips 100 rows and returns rows 101
        // to 150. AsNoTracking means the returned entities are not tracked, so edits to them are
        // not saved by this context.
        return await _dbContext.Set<CryptocurrencyTransferTransactionRequest>().AsNoTracking().Where(predicate).OrderByDescending(orderByDesc).Skip((pageNumber - 1) * pageSize).Take(pageSize).Include(c => c.Cryptocurrency).ToListAsync(cancellationToken);
    }
}
