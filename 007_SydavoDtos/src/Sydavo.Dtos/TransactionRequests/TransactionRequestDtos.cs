/*
 * Carries a network's deposit, internal and withdrawal fees with a transfer interval, and a crypto
 * wallet address with its network standard and optional memos.
 */
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.TransactionRequests;

public class NetworkFeeDto
{
    public decimal DepositFee { get; set; }

    public decimal IntenalFee { get; set; }

    public decimal WithdrawFee { get; set; }

    public int TransferInterval { get; set; }
}

public class CryptocurrencyWalletDto
{
    public string Address { get; set; }

    public CryptoNetworkStandard NetworkStandard { get; set; }

    public string? Memo1 { get; set; }

    public string? Memo2 { get; set; }
}
