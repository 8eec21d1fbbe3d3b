namespace Sydavo.Pakages.Enums;

public enum TransactionState
{
    [EnumNames("در انتظار پرداخت", "Pending")] Pending,
    [EnumNames("پرداخت شده", "Paid")] Paid,
    [EnumNames("تایید شده", "Verified")] Verified,
    [EnumNames("موفق", "Successful")] Successful,
    [EnumNames("ناموفق", "Failed")] Failed,
    [EnumNames("مغایرت", "Contradiction")] Contradiction
}

public enum CryptoTransactionState
{
    [EnumNames("در انتظار", "Pending")] Pending,
    [EnumNames("در انتظار تایید", "Waiting for approval")] WaitingForApproval,
    [EnumNames("در حال پرداخت", "Paying")] Paying,
    [EnumNames("موفق", "Successful")] Successful
}
