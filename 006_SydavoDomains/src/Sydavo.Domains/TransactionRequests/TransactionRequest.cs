using Sydavo.Domains.BankTransactions;
using Sydavo.Pakages.Entities;

namespace Sydavo.Domains.TransactionRequests;

/// <summary>
/// هر درخواست (خرید، فروش، واریز و برداشت) شناسه خود را با درخواست تراکنش خود شریک است
/// </summary>
public class TransactionRequest : BaseEntity<Guid>
{
    public Guid UserId { get; private set; }

    public string? Description { get; private set; }

    public BankTransaction? BankTransaction { get; set; }

    public static TransactionRequest Create(Guid userId, string? description = null) => new()
    {
        Id = Guid.NewGuid(),
        UserId = userId,
        Description = description
    };
}
