using Sydavo.Domains.Discounts;
using Sydavo.Pakages.Contracts;

namespace Sydavo.Contracts.Discounts;

public interface IDiscountService : IBaseService<Discount, Guid>
{
}
