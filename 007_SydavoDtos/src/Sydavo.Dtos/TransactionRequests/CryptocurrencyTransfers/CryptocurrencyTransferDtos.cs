/*
 * Request shapes for crypto deposits and withdrawals, plus a result shape matching the fields of
 * the crypto transfer request entity. UserId comes from the base class and is never read from
 * JSON.
 */
using Sydavo.Dtos.Commons;
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;

public class DepositCryptocurrencyDto : BaseUserDto
{
    public int CryptocurrencyId { get; set; }

    /// <summary>
    /// Amount is nullable here but a plain decimal on the entity, so a null must be resolved before
    /// a request is created.
    /// </summary>
    public decimal? Amount { get; set; }

    public string Txid { get; set; }

    public CryptoNetworkStandard? NetworkStandard { get; set; }
}

public class WithdrawCryptocurrencyDto : BaseUserDto
{
    public int CryptocurrencyId { get; set; }

    public decimal? Amount { get; set; }

    public CryptocurrencyWalletDto Wallet { get; set; }
}

public class GetCryptocurrencyTransactionRequestResultDto
{
    public Guid Id { get; set; }

    public int CryptocurrencyId { get; set; }

    public decimal Amount { get; set; }

    public string? Txid { get; set; }

    public string? Address { get; set; }

    public CryptoNetworkStandard NetworkStandard { get; set; }

    public CryptoTransactionState CryptocurrencyTransactionState { get; set; }

    public DateTime CreatedDateTime { get; set; }
}
