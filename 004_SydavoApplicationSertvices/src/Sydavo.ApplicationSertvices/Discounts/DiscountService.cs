/*
 * Gives access to Discount entities with Guid keys through the shared BaseService operations and
 * adds no behaviour of its own. The constructor only passes the database context and logger to the
 * base.
 */
using System;
using Sydavo.Contracts.Discounts;
using Sydavo.Domains.Discounts;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.Discounts
{
    public class DiscountService : BaseService<Discount, Guid, DiscountService>, IDiscountService
    {
        #region Constructors
        public DiscountService(
            ApplicationDbContext dbContext,
            ILogger<DiscountService> logger)
            : base(dbContext, logger)
        {
        }
        #endregion
    }
}
