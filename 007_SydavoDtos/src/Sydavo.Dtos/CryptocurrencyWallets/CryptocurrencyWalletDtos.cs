/*
 * Describes a crypto wallet address on a network standard, with optional memos, deposit and
 * withdrawal fees and a transfer interval. Also defines the shapes for reading and creating a
 * user's wallets for one cryptocurrency.
 */
using Sydavo.Dtos.Commons;
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.CryptocurrencyWallets;

public class CryptocurrencyWalletAddressDto
{
    public string Address { get; set; }

    public CryptoNetworkStandard Standard { get; set; }

    public bool HasMemo { get; set; }

    public string? Memo1 { get; set; }

    public string? Memo2 { get; set; }

    /// <summary>
    /// IsActive defaults to true, so an address is active unless the request sends false.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public decimal DepositFee { get; set; }

    public decimal WithdrawFee { get; set; }

    public int TransferInterval { get; set; }
}

public class GetUserCryptocurrencyWalletDto
{
    public Guid Id { get; set; }

    public int CryptocurrencyId { get; set; }

    public string CryptocurrencyName { get; set; }

    public string Symbol { get; set; }

    public decimal Inventory { get; set; }

    public List<CryptocurrencyWalletAddressDto> UserWallets { get; set; }
}

public class CreateUserCryptocurrencyWalletDto : BaseUserDto
{
    public int CryptocurrencyId { get; set; }

    public List<CryptocurrencyWalletAddressDto> Wallets { get; set; } = new();
}
