/*
 * Read shape of a user's fiat wallet: its id, inventory, currency value and the currency's display
 * name.
 */
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.UserFiatWallets;

public class GetUserFiatWalletDto
{
    public Guid Id { get; set; }

    public decimal Inventory { get; set; }

    public IranianCurrency Currency { get; set; }

    public string CurrencyName { get; set; }
}
