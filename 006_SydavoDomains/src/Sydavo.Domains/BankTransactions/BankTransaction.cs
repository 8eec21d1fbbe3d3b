/*
 * Fiat bank transaction of a user, linked to a transaction request and optionally to a bank
 * account. The three public factories differ only in the BankTransactionType they pass to the
 * private Create. That Create gives each transaction a new Guid and wraps the amount in an
 * AmountValueObject. It leaves TransactionState at its default, Pending, until ChangeState moves
 * it and stamps ModifiedDateTime. Parameters hold extra key/value data, and AddParameter does not
 * check for duplicate keys.
 */
using Sydavo.Domains.Commons.ValueObjects;
using Sydavo.Domains.TransactionRequests;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.BankTransactions;

public class BankTransaction : BaseEntity<Guid>
{
    public Guid UserId { get; private set; }

    public AmountValueObject Amount { get; private set; }

    public PaymentMethod PaymentMethod { get; private set; }

    public BankTransactionType Type { get; private set; }

    public TransactionState TransactionState { get; private set; }

    public TransactionRequest TransactionRequest { get; private set; }

    public UserBankAccount? UserBankAccount { get; private set; }

    public List<BankTransactionParameters> Parameters { get; private set; } = new();

    public static BankTransaction IncreaseInventory(Guid userId, decimal amount, PaymentMethod paymentMethod,
        TransactionRequest transactionRequest, UserBankAccount? userBankAccount)
        => Create(BankTransactionType.IncreaseInventory, userId, amount, paymentMethod, transactionRequest, userBankAccount);

    public static BankTransaction DecreaseInventory(Guid userId, decimal amount, PaymentMethod paymentMethod,
        TransactionRequest transactionRequest, UserBankAccount? userBankAccount)
        => Create(BankTransactionType.DecreaseInventory, userId, amount, paymentMethod, transactionRequest, userBankAccount);

    public static BankTransaction CreateBuyRequestTransaction(Guid userId, decimal amount, PaymentMethod paymentMethod,
        TransactionRequest transactionRequest, UserBankAccount? userBankAccount)
        => Create(BankTransactionType.Buy, userId, amount, paymentMethod, transactionRequest, userBankAccount);

    private static BankTransaction Create(BankTransactionType type, Guid userId, decimal amount,
        PaymentMethod paymentMethod, TransactionRequest transactionRequest, UserBankAccount? userBankAccount) => new()
    {
        Id = Guid.NewGuid(),
        Type = type,
        UserId = userId,
        Amount = AmountValueObject.Create(amount),
        PaymentMethod = paymentMethod,
        TransactionRequest = transactionRequest,
        UserBankAccount = userBankAccount
    };

    public bool IsBuyTransaction() => Type == BankTransactionType.Buy;

    public void ChangeState(TransactionState state)
    {
        TransactionState = state;
        Update();
    }

    /// <summary>
    /// Each parameter keeps a back-reference to this transaction.
    /// </summary>
    public void AddParameter(string key, string value) => Parameters.Add(BankTransactionParameters.Create(key, value, this));
}

public class BankTransactionParameters
{
    public Guid Id { get; private set; }

    public string Key { get; private set; }

    public string Value { get; private set; }

    public BankTransaction BankTransaction { get; private set; }

    public static BankTransactionParameters Create(string key, string value, BankTransaction bankTransaction)
        => new() { Key = key, Value = value, BankTransaction = bankTransaction };
}

public enum BankTransactionType
{
    IncreaseInventory,
    DecreaseInventory,
    Buy
}
