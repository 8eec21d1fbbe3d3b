/*
 * Request shapes for fiat deposits by card or direct debit and for withdrawals to a saved bank
 * account, plus a result shape for listing them.
 */
using Sydavo.Dtos.Commons;
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.TransactionRequests.CurrencyTransfers;

public class DepositCreditCardCurrencyDto : BaseUserDto
{
    public string CardNumber { get; set; }

    public decimal Amount { get; set; }
}

public class DepositDirectDebitCurrencyDto : BaseUserDto
{
    /// <summary>
    /// TargetIban and DepositIdentity match the extra arguments of
    /// DepositCurrencyTransactionRequest.CreateByDirectDebit.
    /// </summary>
    public string SourceIban { get; set; }

    public string TargetIban { get; set; }

    public string DepositIdentity { get; set; }

    public decimal Amount { get; set; }
}

public class WithdrawCurrencyDto : BaseUserDto
{
    public Guid UserBankAccountId { get; set; }

    public decimal? Amount { get; set; }
}

public class GetCurrencyTransactionRequestResultDto
{
    public Guid Id { get; set; }

    public decimal Amount { get; set; }

    public string Description { get; set; }

    public TransactionState TransactionState { get; set; }

    public DateTime CreatedDateTime { get; set; }
}
