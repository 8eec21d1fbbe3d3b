/*
 * Reads DealingTransactionRequest records through the generic BaseService and replaces its
 * descending, paged listing with a query that also loads each request's Cryptocurrency. The caller
 * supplies the filter and the sort key. The database does the filtering, ordering and paging, and
 * the method returns untracked entities.
 */
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings
{
    public class DealingTransactionRequestService : BaseService
                            <DealingTransactionRequest, Guid, DealingTransactionRequestService>
                                , IDealingTransactionRequestService
    {
        public DealingTransactionRequestService(ApplicationDbContext dbContext, ILogger<DealingTransactionRequestService> logger)
            : base(dbContext, logger)
        {
        }

        /// <summary>
        /// Page numbers start at 1: with pageSize 50, pageNumber 3 skips (3 - 1) * 50 = 100 rows
        /// and returns rows 101 to 150 of the filtered, descending-sorted set.
        /// </summary>
        public override async Task<IEnumerable<DealingTransactionRequest>> GetSortedListDESCAsync(Expression<Func<DealingTransactionRequest, object>> orderByDesc, Expression<Func<DealingTransactionRequest, bool>> predicate, int pageSize = 50, int pageNumber = 1, CancellationToken cancellationToken = default)
        {
            // Because of AsNoTracking, the context does not track the returned requests or their
            // Cryptocurrency, so SaveChanges will not save edits to them unless they are attached
            // first.
            return await _dbContext.Set<DealingTransactionRequest>()
                                       .AsNoTracking()
                                       .Where(predicate)
                                       .OrderByDescending(orderByDesc)
                                       .Skip((pageNumber - 1) * pageSize)
                                       .Take(pageSize)
                                       .Include(c => c.Cryptocurrency)
                                       .ToListAsync(cancellationToken);

        }
    }
}
