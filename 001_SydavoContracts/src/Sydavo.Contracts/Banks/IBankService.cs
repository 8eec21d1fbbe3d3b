/*
 * Service contract for Bank entities keyed by int, adding nothing to IBaseService.
 */
using Sydavo.Domains.Banks;
using Sydavo.Pakages.Contracts;

namespace Sydavo.Contracts.Banks
{
    public interface IBankService : IBaseService<Bank, int>
    {
    }
}
