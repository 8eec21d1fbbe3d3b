/*
 * States of fiat and crypto transactions; Pending is the default of each.
 */
namespace Sydavo.Pakages.Enums;

public enum TransactionState
{
    Pending,
    Paid,
    Verified,
    Successful,
    Failed,
    Contradiction
}

public enum CryptoTransactionState
{
    Pending,
    WaitingForApproval,
    Paying,
    Successful
}
