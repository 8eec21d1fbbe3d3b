/*
 * Entity Framework Core context built on ASP.NET Core Identity, with Guid keys for users and
 * roles. Its model maps value objects such as card numbers, prices and wallets as owned types. It
 * links each transfer or dealing request one-to-one to a TransactionRequest row, which is
 * auto-included on queries. The static constructor switches Npgsql to legacy timestamps before any
 * context exists.
 */
using Sydavo.Domains.Accounts;
using Sydavo.Domains.Banks;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Domains.TransactionRequests;
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Domains.UserBankAccounts;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Sydavo.Infrastructures.Commons;

public class ApplicationDbContext : IdentityDbContext<SydavoUser, IdentityRole<Guid>, Guid>
{
    // The services compare with DateTime.Now and DateTime.Today: timestamps without time zone.
    static ApplicationDbContext() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Configures the Identity tables and keys, and without it the user and role entities lose
        // their mappings.
        base.OnModelCreating(builder);

        // OwnsMany puts each collection of value objects in its own table tied to the owner, while
        // OwnsOne stores a single value object as columns of the owner's table.
        builder.Entity<Bank>().OwnsMany(c => c.CardFormats);
        builder.Entity<UserBankAccount>(b =>
        {
            b.OwnsOne(c => c.CardNumber);
            b.OwnsOne(c => c.IBan);
        });
        builder.Entity<Cryptocurrency>().OwnsMany(c => c.Wallets);
        builder.Entity<CryptocurrencyPriceHistory>().OwnsOne(c => c.TomanPrice);
        builder.Entity<UserCryptocurrencyWallet>(b =>
        {
            b.OwnsOne(c => c.InternalWallet);
            b.OwnsMany(c => c.Wallets);
        });
        builder.Entity<UserFiatWallet>().OwnsOne(c => c.Wallet);
        builder.Entity<UserLoyaltySetting>();
        builder.Entity<Discount>();

        // A bank transaction's id is known before it is saved (it is the gateway's factor number).
        builder.Entity<BankTransaction>(b =>
        {
            // With ValueGeneratedNever the caller must set Id before adding, because the database
            // assigns nothing and a repeated id fails on insert.
            b.Property(c => c.Id).ValueGeneratedNever();
            b.OwnsOne(c => c.Amount);
            // TransactionRequestId is a shadow foreign key on BankTransaction, so the class itself
            // needs no such property.
            b.HasOne(c => c.TransactionRequest).WithOne(c => c.BankTransaction)
             .HasForeignKey<BankTransaction>("TransactionRequestId");
            b.Navigation(c => c.TransactionRequest).AutoInclude();
        });
        builder.Entity<BankTransactionParameters>();

        // Each request shares its id with its transaction request.
        builder.Entity<DealingTransactionRequest>(b =>
        {
            // The key is also the foreign key, so this row needs an existing TransactionRequest
            // with that id, and WithOne() leaves TransactionRequest with no navigation back.
            b.HasOne(c => c.TransactionRequest).WithOne().HasForeignKey<DealingTransactionRequest>(c => c.Id);
            b.Navigation(c => c.TransactionRequest).AutoInclude();
        });
        builder.Entity<BuyTransactionRequest>();
        builder.Entity<SellTransactionRequest>();

        builder.Entity<CurrencyTransferTransactionRequest>(b =>
        {
            b.HasOne(c => c.TransactionRequest).WithOne().HasForeignKey<CurrencyTransferTransactionRequest>(c => c.Id);
            b.Navigation(c => c.TransactionRequest).AutoInclude();
        });
        builder.Entity<DepositCurrencyTransactionRequest>();
        builder.Entity<WithdrawCurrencyTransactionRequest>();

        builder.Entity<CryptocurrencyTransferTransactionRequest>(b =>
        {
            b.HasOne(c => c.TransactionRequest).WithOne().HasForeignKey<CryptocurrencyTransferTransactionRequest>(c => c.Id);
            b.Navigation(c => c.TransactionRequest).AutoInclude();
        });
        builder.Entity<DepositCryptocurrencyTransactionRequest>();
        builder.Entity<WithdrawCryptocurrencyTransactionRequest>();
    }
}
