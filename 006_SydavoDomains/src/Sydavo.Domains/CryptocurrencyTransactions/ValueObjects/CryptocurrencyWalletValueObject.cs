/*
 * Wallet address settings for one network, and the internal balance wallet.
 */
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;

public class CryptocurrencyWalletValueObject
{
    public string Address { get; set; }

    public CryptoNetworkStandard Standard { get; set; }

    public bool HasMemo { get; set; }

    public string? Memo1 { get; set; }

    public string? Memo2 { get; set; }

    public bool IsActive { get; set; } = true;

    public decimal DepositFee { get; set; }

    public decimal WithdrawFee { get; set; }

    public int TransferInterval { get; set; }

    /// <summary>
    /// Fees and interval default to 0 and IsActive to true.
    /// </summary>
    public static CryptocurrencyWalletValueObject Create(string address, CryptoNetworkStandard standard, bool hasMemo,
        string? memo1, string? memo2, decimal depositFee = 0, decimal withdrawFee = 0, int transferInterval = 0)
        => new()
        {
            Address = address,
            Standard = standard,
            HasMemo = hasMemo,
            Memo1 = memo1,
            Memo2 = memo2,
            DepositFee = depositFee,
            WithdrawFee = withdrawFee,
            TransferInterval = transferInterval
        };
}

/// <summary>
/// Adds nothing to WalletValueObject, so it follows the same inventory rules.
/// </summary>
public class InternalWalletValueObject : Commons.ValueObjects.WalletValueObject
{
}
