/*
 * Models fiat deposits and withdrawals between a user's bank account and fiat wallet. Each one is
 * a request that wraps a new TransactionRequest and reuses its Id. Both kinds share the same state
 * moves (pending, successful, failed, contradiction), and each move stores the state and calls
 * Update. None of the methods here change the fiat wallet's balance; they only record the
 * references, the amount and the state.
 */
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.TransactionRequests.CurrencyTransfers;

public abstract class CurrencyTransferTransactionRequest : BaseEntity<Guid>
{
    public TransactionRequest TransactionRequest { get; protected set; }

    public UserBankAccount UserBankAccount { get; protected set; }

    public UserFiatWallet UserFiatWallet { get; protected set; }

    public decimal Amount { get; protected set; }

    public TransactionState TransactionState { get; protected set; }

    /// <summary>
    /// TransactionState is not set here, so a new request holds the enum's default value until
    /// PendForPay or another state method is called.
    /// </summary>
    protected static T Create<T>(Guid userId, string description, decimal amount, UserBankAccount userBankAccount,
        UserFiatWallet userFiatWallet) where T : CurrencyTransferTransactionRequest, new()
    {
        var transactionRequest = TransactionRequest.Create(userId, description);
        return new T
        {
            Id = transactionRequest.Id,
            TransactionRequest = transactionRequest,
            Amount = amount,
            UserBankAccount = userBankAccount,
            UserFiatWallet = userFiatWallet
        };
    }

    public void PendForPay() => ChangeState(TransactionState.Pending);

    public void Successful() => ChangeState(TransactionState.Successful);

    public void Fail() => ChangeState(TransactionState.Failed);

    public void Contradiction() => ChangeState(TransactionState.Contradiction);

    /// <summary>
    /// Accepts any target state from any current state; this method checks no transition.
    /// </summary>
    private void ChangeState(TransactionState state)
    {
        TransactionState = state;
        Update();
    }
}

public class DepositCurrencyTransactionRequest : CurrencyTransferTransactionRequest
{
    public string? TargetIban { get; private set; }

    public string? DepositIdentity { get; private set; }

    /// <summary>
    /// Card deposits carry no target IBAN and no deposit identity; both stay null.
    /// </summary>
    public static DepositCurrencyTransactionRequest CreateByCreditCard(Guid userId, string description, decimal amount,
        UserBankAccount userBankAccount, UserFiatWallet userFiatWallet)
        => Create<DepositCurrencyTransactionRequest>(userId, description, amount, userBankAccount, userFiatWallet);

    /// <summary>
    /// Direct-debit deposits also record TargetIban and DepositIdentity, which are set after the
    /// shared Create.
    /// </summary>
    public static DepositCurrencyTransactionRequest CreateByDirectDebit(Guid userId, string description, decimal amount,
        UserBankAccount userBankAccount, UserFiatWallet userFiatWallet, string targetIban, string depositIdentity)
    {
        var deposit = Create<DepositCurrencyTransactionRequest>(userId, description, amount, userBankAccount, userFiatWallet);
        deposit.TargetIban = targetIban;
        deposit.DepositIdentity = depositIdentity;
        return deposit;
    }
}

public class WithdrawCurrencyTransactionRequest : CurrencyTransferTransactionRequest
{
    public static WithdrawCurrencyTransactionRequest Create(Guid userId, string description, decimal amount,
        UserBankAccount userBankAccount, UserFiatWallet userFiatWallet)
        => Create<WithdrawCurrencyTransactionRequest>(userId, description, amount, userBankAccount, userFiatWallet);
}
