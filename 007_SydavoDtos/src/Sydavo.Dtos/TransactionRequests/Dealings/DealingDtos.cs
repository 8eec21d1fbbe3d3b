/*
 * Request shapes for the two steps of buying and selling crypto, plus a result shape mirroring the
 * dealing request entity. Step one carries the coin, the price snapshot, the amount, the total and
 * an optional discount code, matching the arguments of the buy and sell Create factories. The
 * step-two shapes split by payment route (card or direct debit) and by destination (internal
 * wallet or own wallet).
 */
using System.Text.Json.Serialization;
using Sydavo.Dtos.Commons;
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.TransactionRequests.Dealings;

public class BuyRequestStep1Dto : BaseUserDto
{
    public int CryptocurrencyId { get; set; }

    public Guid PriceHistoryId { get; set; }

    public decimal Amount { get; set; }

    public decimal TotalPrice { get; set; }

    public string? DiscountCode { get; set; }
}

public class SellRequestDto : BuyRequestStep1Dto { }

public class BaseToSydavoWalletBuyRequestStep2Dto : BaseUserDto
{
    /// <summary>
    /// Id and UserId are both JsonIgnored, so every step-two shape gets them through SetId and
    /// SetUserId rather than from the body.
    /// </summary>
    [JsonIgnore]
    public Guid Id { get; set; }

    public void SetId(Guid id) => Id = id;
}

public class CreditCardToSydavoWalletBuyRequestStep2Dto : BaseToSydavoWalletBuyRequestStep2Dto
{
    public string CardNumber { get; set; }
}

public class DirectDebitToSydavoWalletBuyRequestStep2Dto : BaseToSydavoWalletBuyRequestStep2Dto
{
    public DirectDebitPaymentOptions PaymentOptions { get; set; }
}

public class BaseToSelfWalletBuyRequestStep2Dto : BaseToSydavoWalletBuyRequestStep2Dto
{
    /// <summary>
    /// This is a nullable struct, so an absent value is null rather than an options value with a
    /// null Address.
    /// </summary>
    public CryptocurrencyPaymentMethodOptions? CryptocurrencyPaymentMethodOptions { get; set; }
}

public class CreditCardToSelfWalletBuyRequestStep2Dto : BaseToSelfWalletBuyRequestStep2Dto
{
    public string CardNumber { get; set; }
}

public class DirectDebitToSelfWalletBuyRequestStep2Dto : BaseToSelfWalletBuyRequestStep2Dto
{
    public DirectDebitPaymentOptions PaymentOptions { get; set; }
}

public struct CryptocurrencyPaymentMethodOptions
{
    public string Address { get; set; }
}

/// <summary>
/// Carries the same three values that the direct-debit Step2 methods of BuyTransactionRequest take.
/// </summary>
public class DirectDebitPaymentOptions
{
    public string SourceIban { get; set; }

    public string TargetIban { get; set; }

    public string DepositIdentity { get; set; }
}

public class SelfWalletSellRequestStep2Dto : BaseToSydavoWalletBuyRequestStep2Dto
{
    public CryptocurrencyWalletDto Wallet { get; set; }

    public string Txid { get; set; }
}

/// <summary>
/// The property is named txid in lower case, and that is its JSON name unless a naming policy
/// changes it.
/// </summary>
public class VerifySelfCryptoWalletDto
{
    public string txid { get; set; }
}

public class GetDealingTransactionRequestResultDto
{
    public Guid Id { get; set; }

    public int CryptocurrencyId { get; set; }

    public string CryptocurrencyName { get; set; }

    public decimal Amount { get; set; }

    public decimal? TotalPrice { get; set; }

    public decimal? PaidPrice { get; set; }

    public TransactionState TransactionState { get; set; }

    public CryptoTransactionState CryptocurrencyTransactionState { get; set; }

    public CryptocurrencyPaymentMethod CryptocurrencyPaymentMethod { get; set; }

    public string? WalletAddress { get; set; }

    public string? Txid { get; set; }

    public DateTime CreatedDateTime { get; set; }
}
