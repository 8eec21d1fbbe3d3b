/*
 * Fiat payment methods with display names, and the ways a crypto purchase can be paid.
 */
namespace Sydavo.Pakages.Enums;

public enum PaymentMethod
{
    [EnumNames("درگاه پرداخت", "Online")] Online,
    [EnumNames("کارت بانکی", "Bank card")] BankCard,
    [EnumNames("کارت به کارت", "Card to card")] Card2Card,
    [EnumNames("واریز مستقیم", "Direct debit")] DirectDebit,
    [EnumNames("پایا", "Paya")] Paya,
    [EnumNames("اعتبار", "Credit voucher")] CreditVoucher
}

public enum CryptocurrencyPaymentMethod
{
    BankTransfer,
    OutsideWallet
}
