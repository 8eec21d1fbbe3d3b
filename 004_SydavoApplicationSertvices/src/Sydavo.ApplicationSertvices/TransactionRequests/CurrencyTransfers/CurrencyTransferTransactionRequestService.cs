/*
 * Reads currency transfer transaction requests through the injected database context, replacing
 * the inherited descending listing with a query that filters by the predicate, sorts by the given
 * key descending, and returns one page.
 */
namespace Sydavo.ApplicationSertvices.TransactionRequests.CurrencyTransfers;

using Sydavo.Pakages.BaseServices;
using Sydavo.Infrastructures.Commons;
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

public class CurrencyTransferTransactionRequestService : BaseService<CurrencyTransferTransactionRequest, Guid, CurrencyTransferTransactionRequestService>, ICurrencyTransferTransactionRequestService
{
    /// <summary>
    /// Hands the context and logger to the base service and keeps no state of its own.
    /// </summary>
    public CurrencyTransferTransactionRequestService(ApplicationDbContext dbContext, ILogger<CurrencyTransferTransactionRequestService> logger)
        : base(dbContext, logger)
    {}

    /// <summary>
    /// The page number is one-based: page 3 with size 50 skips 100 rows and returns rows 101 to
    /// 150. Filtering runs before sorting and paging, so pages count only matching rows. Results
    /// are untracked, so editing them is not saved through this context.
    /// </summary>
    public override async Task<IEnumerable<CurrencyTransferTransactionRequest>> GetSortedListDESCAsync(
        System.Linq.Expressions.Expression<Func<CurrencyTransferTransactionRequest, object>> orderByDesc,
        System.Linq.Expressions.Expression<Func<CurrencyTransferTransactionRequest, bool>> predicate,
        int pageSize = 50,
        int pageNumber = 1,
        CancellationToken cancellationToken = default)
        => await _dbContext.Set<CurrencyTransferTransactionRequest>()
            .AsNoTracking()
            .Where(predicate)
            .OrderByDescending(orderByDesc)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
}
