/*
 * Gives access to Bank entities with int keys through the shared BaseService operations and adds
 * no behaviour of its own. The constructor only passes the context and logger to the base.
 */
using Sydavo.Contracts.Banks;
using Sydavo.Domains.Banks;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.Banks;

public class BankService : BaseService<Bank, int, BankService>, IBankService
{
    #region constructor
    public BankService(
        ApplicationDbContext dbContext,
        ILogger<BankService> logger)
        : base(dbContext, logger)
    {
    }
    #endregion
}
