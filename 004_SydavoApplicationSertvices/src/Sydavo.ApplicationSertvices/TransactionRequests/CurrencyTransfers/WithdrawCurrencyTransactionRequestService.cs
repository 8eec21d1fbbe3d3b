/*
 * Handles withdrawals from a user's fiat wallet to one of their bank accounts in two stages.
 * WithdrawAsync checks the bank account and wallet and saves a withdrawal request. Then, inside a
 * database transaction, it marks the request pending for payment and saves a bank transaction
 * tagged as a WithdrawCurrency request, returning that transaction's id. VerifyAsync later
 * completes the withdrawal by decreasing the wallet inventory and marking both the request and the
 * bank transaction successful. If a BadRequestException occurs, it records the error and marks
 * both failed instead.
 */
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Exceptions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.TransactionRequests.CurrencyTransfers;

public class WithdrawCurrencyTransactionRequestService : BaseService<WithdrawCurrencyTransactionRequest, Guid, WithdrawCurrencyTransactionRequestService>, IWithdrawCurrencyTransactionRequestService
{
    private readonly UserManager<SydavoUser> _userManager;

    private readonly DbSet<UserBankAccount> _userBankAccount;

    private readonly DbSet<UserFiatWallet> _userFiatWallets;

    private readonly DbSet<BankTransactionParameters> _bankTransactionParameters;

    private readonly DbSet<BankTransaction> _bankTransactions;

    private readonly DbSet<WithdrawCurrencyTransactionRequest> _withdrawCurrencyTransactionRequests;



    public WithdrawCurrencyTransactionRequestService(ApplicationDbContext dbContext, ILogger<WithdrawCurrencyTransactionRequestService> logger, UserManager<SydavoUser> userManager) : base(dbContext, logger)
    {
        _userManager = userManager;
        _userBankAccount = _dbContext.Set<UserBankAccount>();
        _userFiatWallets = _dbContext.Set<UserFiatWallet>();
        _bankTransactions = _dbContext.Set<BankTransaction>();
        _bankTransactionParameters = _dbContext.Set<BankTransactionParameters>();
        _withdrawCurrencyTransactionRequests = _dbContext.Set<WithdrawCurrencyTransactionRequest>();
    }

    /// <summary>
    /// The success steps run inside one database transaction, so the parameter row, both state
    /// changes and the inventory decrease are saved and committed together. Exceptions thrown
    /// inside the try block are never rethrown, so the caller is not told when that part fails.
    /// </summary>
    public async Task VerifyAsync(WithdrawCurrencyTransactionRequest withdraw, BankTransaction bankTransaction,string description, CancellationToken cancellationToken)
    {
        // The wallet and the user are found from bankTransaction.UserId, not from the withdraw
        // argument.
        var userFiatWallet = await _userFiatWallets.FirstOrDefaultAsync(c => c.UserId == bankTransaction.UserId);
        if (userFiatWallet is null)
        {
            _logger.LogError("Deposit reguest wallet not found for {UserId}", bankTransaction.UserId);
            throw new NotFoundException("آدرس کیف پول شما پیدا نشد، با پشتیبانی در تماس باشید...");
        }

        var user = await _userManager.Users.FirstOrDefaultAsync(u => u.Id == bankTransaction.UserId);
        if (user is null)
        {
            throw new NotFoundException(Pakages.ApiResponses.ResponseMessageId.User_NotFound);
        }

        // The transaction starts only after both lookups succeed, so a NotFoundException from them
        // leaves nothing begun.
        var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Successful", "پرداخت به حساب کاربر با موفقیت انجام شد.", bankTransaction));
            bankTransaction.ChangeState(Pakages.Enums.TransactionState.Successful);
            withdraw.Successful();
            // The amount removed is the bank transaction's Amount.Value, and a null value becomes
            // its type's default.
            userFiatWallet.Wallet.DecreaseInventory(bankTransaction.Amount.Value.GetValueOrDefault());
            // Nothing from the steps above reaches the database until this save, and this commit
            // makes it permanent.
            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Pakages.Exceptions.BadRequestException ex)
        {
            // The failure path commits in the same transaction. The exception message is stored as
            // an Errors parameter, and both the bank transaction and the request are marked
            // failed.
            await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Errors", ex.Message, bankTransaction));
            bankTransaction.ChangeState(Pakages.Enums.TransactionState.Failed);
            withdraw.Fail();
            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            // Any other exception is logged and rolled back without rethrowing, so VerifyAsync
            // returns normally.
            await transaction.RollbackAsync(cancellationToken);
        }
    }

    /// <summary>
    /// The withdrawal request is saved first, outside any explicit transaction, so it stays stored
    /// even if the later transactional step fails. The id returned is the bank transaction's, not
    /// the request's.
    /// </summary>
    public async Task<Guid> WithdrawAsync(WithdrawCurrencyDto model, CancellationToken cancellationToken)
    {
        // The bank account must belong to model.UserId and must not be soft-deleted; otherwise it
        // is reported as not found.
        var userBankAccount = await _userBankAccount.FirstOrDefaultAsync(c => c.Id == model.UserBankAccountId && !c.IsDeleted && c.UserId == model.UserId);
        if (userBankAccount is null)
        {
            throw new NotFoundException("حسابی با این مشخصات برای شما پیدا نشد...");
        }

        // This wallet lookup, unlike the bank account lookup, has no IsDeleted filter.
        var userFiatWallet = await _userFiatWallets.FirstOrDefaultAsync(c => c.UserId == model.UserId);
        if (userFiatWallet is null)
        {
            _logger.LogError("Deposit reguest wallet not found for {UserId}", model.UserId);
            throw new NotFoundException("آدرس کیف پول شما پیدا نشد، با پشتیبانی در تماس باشید...");
        }

        // A null UserId is rejected here, after both lookups, with a BadRequestException. A
        // missing Amount falls back to its default.
        WithdrawCurrencyTransactionRequest withdraw = WithdrawCurrencyTransactionRequest.Create(model.UserId ?? throw new BadRequestException("UserId"), "برداشت از کیف پول ارزانو", model.Amount.GetValueOrDefault(), userBankAccount, userFiatWallet);
        await _withdrawCurrencyTransactionRequests.AddAsync(withdraw, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The bank transaction is built before the transaction begins and is linked to the saved
        // request's TransactionRequest and to the bank account. The Guid.Empty fallback is never
        // used, because a null UserId has already thrown on the previous statement.
        BankTransaction bankTransaction = BankTransaction.DecreaseInventory(model.UserId ?? Guid.Empty, model.Amount.GetValueOrDefault(), Pakages.Enums.PaymentMethod.BankCard, withdraw.TransactionRequest, userBankAccount);
        var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            bankTransaction.AddParameter("RequestType", "WithdrawCurrency");
            // The request is re-read by Id. Because the context already tracks it, the same
            // tracked instance comes back.
            withdraw = await _withdrawCurrencyTransactionRequests.FirstOrDefaultAsync(c => c.Id == withdraw.Id);
            withdraw.PendForPay();
            await _bankTransactions.AddAsync(bankTransaction, cancellationToken);
            // PendForPay and the new bank transaction are saved and committed together, so the
            // request becomes pending only once its bank transaction exists.
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken);
            return bankTransaction.Id;
        }
        catch (BadRequestException ex)
        {
            // On a BadRequestException the bank transaction is still stored, carrying an Errors
            // parameter, and the exception is rethrown only after the commit.
            bankTransaction.AddParameter("Errors", ex.Message);
            await _bankTransactions.AddAsync(bankTransaction, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            // Other exceptions roll back and are rethrown. The withdrawal request saved before the
            // transaction remains in the database in its original state.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
