/*
 * Models a user's crypto deposits and withdrawals as requests that each wrap a new
 * TransactionRequest and reuse its Id. A deposit starts Pending with the user's txid, and its
 * Verify credits the internal wallet by Amount. A withdrawal starts WaitingForApproval with a
 * destination address and network standard, and its Verify debits the internal wallet and stores
 * the txid. Both verifications finish in the shared Successful step.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;

public abstract class CryptocurrencyTransferTransactionRequest : BaseEntity<Guid>
{
    public TransactionRequest TransactionRequest { get; protected set; }

    public int CryptocurrencyId { get; protected set; }

    public Cryptocurrency Cryptocurrency { get; protected set; }

    public UserCryptocurrencyWallet UserCryptocurrencyWallet { get; protected set; }

    public decimal Amount { get; protected set; }

    public string? Txid { get; protected set; }

    public string? Address { get; protected set; }

    public CryptoNetworkStandard NetworkStandard { get; protected set; }

    public CryptoTransactionState CryptocurrencyTransactionState { get; protected set; }

    /// <summary>
    /// Each subclass passes its own description and starting state. Txid and Address stay null
    /// here, and the subclass factory fills them in.
    /// </summary>
    protected static T Create<T>(Guid userId, string description, Cryptocurrency cryptocurrency,
        UserCryptocurrencyWallet wallet, decimal amount, CryptoNetworkStandard networkStandard,
        CryptoTransactionState state) where T : CryptocurrencyTransferTransactionRequest, new()
    {
        var transactionRequest = TransactionRequest.Create(userId, description);
        return new T
        {
            Id = transactionRequest.Id,
            TransactionRequest = transactionRequest,
            Cryptocurrency = cryptocurrency,
            UserCryptocurrencyWallet = wallet,
            Amount = amount,
            NetworkStandard = networkStandard,
            CryptocurrencyTransactionState = state
        };
    }

    /// <summary>
    /// Each Verify calls this after moving the balance. Update is called here, so the subclasses do
    /// not call it themselves.
    /// </summary>
    protected void Successful(string? txid)
    {
        Txid = txid;
        CryptocurrencyTransactionState = CryptoTransactionState.Successful;
        Update();
    }
}

public class DepositCryptocurrencyTransactionRequest : CryptocurrencyTransferTransactionRequest
{
    public static DepositCryptocurrencyTransactionRequest Create(Cryptocurrency cryptocurrency,
        UserCryptocurrencyWallet wallet, Guid userId, decimal amount, string txid, CryptoNetworkStandard networkStandard)
    {
        var deposit = Create<DepositCryptocurrencyTransactionRequest>(userId, "واریز رمزارز", cryptocurrency, wallet,
            amount, networkStandard, CryptoTransactionState.Pending);
        deposit.Txid = txid;
        return deposit;
    }

    public void Verify()
    {
        // The credit comes before Successful, so if IncreaseInventory throws, the request keeps
        // its earlier state and txid.
        UserCryptocurrencyWallet.InternalWallet.IncreaseInventory(Amount);
        Successful(Txid);
    }
}

public class WithdrawCryptocurrencyTransactionRequest : CryptocurrencyTransferTransactionRequest
{
    public static WithdrawCryptocurrencyTransactionRequest Create(Cryptocurrency cryptocurrency,
        UserCryptocurrencyWallet wallet, Guid userId, decimal amount, CryptocurrencyWalletValueObject destination)
    {
        // The network standard and the address are both copied from the destination value object
        // rather than passed as separate arguments.
        var withdraw = Create<WithdrawCryptocurrencyTransactionRequest>(userId, "برداشت رمزارز", cryptocurrency, wallet,
            amount, destination.Standard, CryptoTransactionState.WaitingForApproval);
        withdraw.Address = destination.Address;
        return withdraw;
    }

    public void Verify(string txid)
    {
        // Debits Amount from the internal wallet before recording the txid supplied at approval.
        UserCryptocurrencyWallet.InternalWallet.DecreaseInventory(Amount);
        Successful(txid);
    }
}
