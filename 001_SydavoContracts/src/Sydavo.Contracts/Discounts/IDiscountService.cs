/*
 * Service contract for Discount entities keyed by Guid, adding nothing to IBaseService.
 */
using Sydavo.Domains.Discounts;
using Sydavo.Pakages.Contracts;
using System;

namespace Sydavo.Contracts.Discounts
{
    public interface IDiscountService : IBaseService<Discount, Guid>
    {
    }
}
