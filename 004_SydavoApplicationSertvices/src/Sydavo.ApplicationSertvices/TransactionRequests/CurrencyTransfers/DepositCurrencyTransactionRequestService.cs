/*
 * Creates and settles fiat-wallet deposits, either by card through an external payment provider or
 * by direct debit. Both creation methods check that the user has the named bank account and a fiat
 * wallet, save a deposit request, and then, inside a database transaction, add a BankTransaction
 * with its parameters and move the deposit to pending-for-pay. PaymentVerificationAsync settles
 * card deposits later: it records the provider's payment information, checks it against the stored
 * transaction, and verifies with the provider. It credits the wallet only when no contradiction is
 * found. VerifyDirectDebitAsync settles a direct-debit deposit by crediting the wallet without any
 * provider call.
 */
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.BankTransactions.Vandars;
using Sydavo.Dtos.Commons;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Sydavo.ApplicationSertvices.TransactionRequests.CurrencyTransfers;

/// <summary>
/// BaseService supplies the _dbContext and _logger used by every method here.
/// </summary>
public class DepositCurrencyTransactionRequestService : BaseService<DepositCurrencyTransactionRequest, Guid, DepositCurrencyTransactionRequestService>
    , IDepositCurrencyTransactionRequestService
{
    /// <summary>
    /// Only PaymentSetting.RedirectUrl is read, as the template for the URL returned after card
    /// verification.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly IUserBankAccountService _userBankAccountService;
    private readonly IBankTransactionService _bankTransactionService;
    private readonly UserManager<SydavoUser> _userManager;

    /// <summary>
    /// All four sets come from the same _dbContext, so their changes share one change tracker and
    /// fall under the transactions begun on _dbContext.Database.
    /// </summary>
    private readonly DbSet<UserFiatWallet> _userFiatWallets;
    private readonly DbSet<BankTransactionParameters> _bankTransactionParameters;
    private readonly DbSet<BankTransaction> _bankTransactions;
    private readonly DbSet<DepositCurrencyTransactionRequest> _depositCurrencyTransactionRequests;

    private readonly IPaymentProvider _paymentProvider;
    public DepositCurrencyTransactionRequestService(ApplicationDbContext dbContext, ILogger<DepositCurrencyTransactionRequestService> logger, IUserBankAccountService userBankAccountService, IBankTransactionService bankTransactionService, IPaymentProvider paymentProvider, IOptions<AppSettings> options, UserManager<SydavoUser> userManager) : base(dbContext, logger)
    {
        _settings = options.Value;
        _userBankAccountService = userBankAccountService;
        _bankTransactionService = bankTransactionService;
        _paymentProvider = paymentProvider;
        _userManager = userManager;

        _userFiatWallets = _dbContext.Set<UserFiatWallet>();
        _bankTransactionParameters = _dbContext.Set<BankTransactionParameters>();
        _bankTransactions = _dbContext.Set<BankTransaction>();
        _depositCurrencyTransactionRequests = _dbContext.Set<DepositCurrencyTransactionRequest>();
    }

    public async Task<GetPaymentRequestResultDto> DepositCreditCardAsync(DepositCreditCardCurrencyDto model, CancellationToken cancellationToken)
    {
        // The card number is required here because the account lookup below matches on it.
        if (string.IsNullOrWhiteSpace(model.CardNumber))
            throw new BadRequestException("شماره کارت ضروری است...");

        // Only a non-deleted account owned by this user with exactly this card number qualifies.
        var userBankAccount = await _userBankAccountService.GetAsync(c => !c.IsDeleted && c.UserId == model.UserId && c.CardNumber!.Value == model.CardNumber, cancellationToken);

        if (userBankAccount is null)
            throw new NotFoundException("این شماره کارت برای شما ثبت نشده است، لطفا ابتدا اقدام به ثبت آن نمایید.");

        var userFiatWallet = await _userFiatWallets.FirstOrDefaultAsync(c => c.UserId == model.UserId);
        if (userFiatWallet is null)
        {
            _logger.LogError("Deposit reguest wallet not found for {UserId}", model.UserId);
            throw new NotFoundException("آدرس کیف پول شما پیدا نشد، با پشتیبانی در تماس باشید...");
        }

        // After this check passes, the `?? Guid.Empty` fallbacks below can never take effect.
        if (!model.UserId.HasValue)
            throw new BadRequestException(nameof(model.UserId));

        // This SaveChangesAsync runs before the explicit transaction starts, so the deposit
        // request is already persisted and stays saved even if the later steps roll back.
        var deposit = DepositCurrencyTransactionRequest.CreateByCreditCard(model.UserId ?? Guid.Empty, "افزایش موجودی", model.Amount, userBankAccount, userFiatWallet);
        await _depositCurrencyTransactionRequests.AddAsync(deposit, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The bank transaction exists only in memory until it is added inside the try. Its Id is
        // still sent to the provider as the payment reference.
        var bankTransaction = BankTransaction.IncreaseInventory(model.UserId ?? Guid.Empty, model.Amount, PaymentMethod.Card2Card, deposit.TransactionRequest, userBankAccount);
        var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var user = await _userManager.Users.FirstOrDefaultAsync(u => u.Id == model.UserId) ?? throw new NotFoundException(Pakages.ApiResponses.ResponseMessageId.GetUserInfoFailed);
            // A user that can't be found throws here, before any provider request is made.
            var paymentRequest = await _paymentProvider.SendRequestAsync((int)model.Amount, user.PhoneNumber, bankTransaction.Id.ToString(), "افزایش موجودی", model.CardNumber, cancellationToken);

            // The deposit was tracked by the earlier save, so this query hands back that same
            // tracked instance. PendForPay on it is then written by the save below.
            deposit = await _depositCurrencyTransactionRequests.FirstOrDefaultAsync(c => c.Id == deposit.Id);
            // The provider's token is stored as a parameter on the bank transaction, so it is
            // saved together with the transaction.
            bankTransaction.AddParameter("Token", paymentRequest.Token!);
            deposit!.PendForPay();
            await _bankTransactions.AddAsync(bankTransaction, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken);

            return paymentRequest;
        }
        catch (BadRequestException ex)
        {
            // On a BadRequestException the bank transaction is still stored, with the error
            // message, and committed before the exception is rethrown. The deposit request keeps
            // whatever state it had reached.
            bankTransaction.AddParameter("Errors", ex.Message);
            await _bankTransactions.AddAsync(bankTransaction, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken);

            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is logged and the transaction is rolled back. That undoes only
            // the work done after BeginTransactionAsync, not the deposit request saved earlier.
            _logger.LogError(ex, ex.Message);
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Follows the same steps as the card path but makes no provider call. It records the source
    /// and target IBANs and the deposit identity as parameters and returns the new bank
    /// transaction's Id.
    /// </summary>
    public async Task<Guid> DepositDirectDebitAsync(DepositDirectDebitCurrencyDto model, CancellationToken cancellationToken)
    {
        // Here the account is matched by its IBAN against SourceIban, not by card number.
        var userBankAccount = await _userBankAccountService.GetAsync(c => !c.IsDeleted && c.UserId == model.UserId && c.IBan!.Value == model.SourceIban, cancellationToken);

        if (userBankAccount is null)
            throw new NotFoundException("این شماره کارت برای شما ثبت نشده است، لطفا ابتدا اقدام به ثبت آن نمایید.");

        var userFiatWallet = await _userFiatWallets.FirstOrDefaultAsync(c => c.UserId == model.UserId);
        if (userFiatWallet is null)
        {
            _logger.LogError("Deposit reguest wallet not found for {UserId}", model.UserId);
            throw new NotFoundException("آدرس کیف پول شما پیدا نشد، با پشتیبانی در تماس باشید...");
        }

        if (!model.UserId.HasValue)
            throw new BadRequestException(nameof(model.UserId));

        var deposit = DepositCurrencyTransactionRequest.CreateByDirectDebit(model.UserId ?? Guid.Empty, "افزایش موجودی", model.Amount, userBankAccount, userFiatWallet, model.TargetIban, model.DepositIdentity);
        await _depositCurrencyTransactionRequests.AddAsync(deposit, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var bankTransaction = BankTransaction.IncreaseInventory(model.UserId ?? Guid.Empty, model.Amount, PaymentMethod.DirectDebit, deposit.TransactionRequest, userBankAccount);
        var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            bankTransaction.AddParameter("SourceIban", model.SourceIban);
            bankTransaction.AddParameter("TargetIban", model.TargetIban);
            bankTransaction.AddParameter("DepositIdentity", model.DepositIdentity);

            // As in the card path, this returns the deposit instance already tracked from the
            // earlier save.
            deposit = await _depositCurrencyTransactionRequests.FirstOrDefaultAsync(c => c.Id == deposit.Id);

            deposit!.PendForPay();
            await _bankTransactions.AddAsync(bankTransaction, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken);

            return bankTransaction.Id;
        }
        catch (BadRequestException ex)
        {
            // This error path persists through _bankTransactionService.AddAsync rather than the
            // local DbSet before committing and rethrowing.
            bankTransaction.AddParameter("Errors", ex.Message);
            await _bankTransactionService.AddAsync(bankTransaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Exceptions raised before the try block propagate. Otherwise the method returns RedirectUrl
    /// with {transaction-id} replaced by the bank transaction's Id, even when the settlement step
    /// fails and is rolled back.
    /// </summary>
    public async Task<string> PaymentVerificationAsync(BankTransaction entity, string token, string payment_status, CancellationToken cancellationToken)
    {
        var bankTransaction = await _bankTransactions.Include(c => c.UserBankAccount).FirstOrDefaultAsync(c => c.Id == entity.Id);
        // The deposit is found by matching its own Id to the Id of the bank transaction's
        // TransactionRequest.
        var deposit = await _depositCurrencyTransactionRequests.FirstOrDefaultAsync(c => c.Id == bankTransaction!.TransactionRequest!.Id);

        var userFiatWallet = await _userFiatWallets.FirstOrDefaultAsync(c => c.UserId == bankTransaction!.UserId);

        if (userFiatWallet is null)
        {
            _logger.LogError("Deposit reguest wallet not found for {UserId}", bankTransaction!.UserId);
            throw new NotFoundException("آدرس کیف پول شما پیدا نشد، با پشتیبانی در تماس باشید...");
        }

        var user = await _userManager.Users.FirstOrDefaultAsync(u => u.Id == bankTransaction!.UserId);
        if (user is null)
            throw new NotFoundException(Pakages.ApiResponses.ResponseMessageId.GetUserInfoFailed);

        // Payment information is fetched and stored as PaySuccessResult before payment_status is
        // looked at, so it is recorded for failed payments too.
        var paymentInformation = await _paymentProvider.PayInformationAsync(token, cancellationToken);

        await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("PaySuccessResult", JsonConvert.SerializeObject(paymentInformation), bankTransaction!));

        // The Pending state and the PaySuccessResult parameter are saved outside the explicit
        // transaction, so they survive a later rollback.
        bankTransaction!.ChangeState(TransactionState.Pending);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The transaction is reloaded with Parameters so the contradiction check can see the
        // stored parameters, including the token.
        bankTransaction = await _bankTransactions.Include(c => c.Parameters).Include(c => c.UserBankAccount).FirstOrDefaultAsync(c => c.Id == entity.Id);

        var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

        // The comparison ignores case, so "Failed" and "FAILED" also take this path.
        if (payment_status.Equals("failed", StringComparison.InvariantCultureIgnoreCase))
        {
            await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Errors", payment_status, bankTransaction!));

            bankTransaction!.ChangeState(TransactionState.Failed);
            deposit!.Fail();

            // On this path the state changes are written through
            // _bankTransactionService.UpdateAsync before the commit. Nothing is credited to the
            // wallet.
            await _bankTransactionService.UpdateAsync(bankTransaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return _settings.PaymentSetting.RedirectUrl!.Replace("{transaction-id}", bankTransaction.Id.ToString());
        }

        try
        {
            // Each returned key/value pair is stored as a parameter on the transaction. An empty
            // result means the provider data matched the stored transaction.
            var contradictions = _bankTransactionService.CheckContradiction(bankTransaction!, paymentInformation);

            foreach (var contradiction in contradictions)
            {
                await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create(contradiction.Key, contradiction.Value, bankTransaction!));
            }

            if (!contradictions.Any())
            {
                // The provider is asked to verify only when there are no contradictions, so a
                // mismatched payment is never verified or credited.
                var paymentVerify = await _paymentProvider.PayVerifyAsync(token, cancellationToken);

                await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Successful", "پرداخت با موفقیت انجام شد.", bankTransaction!));
                await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Successful-Details", JsonConvert.SerializeObject(paymentVerify), bankTransaction!));

                bankTransaction!.ChangeState(TransactionState.Successful);
                deposit!.Successful();
                // If the amount's inner value is null, GetValueOrDefault supplies 0 and the
                // balance does not change.
                userFiatWallet.Wallet.IncreaseInventory(bankTransaction.Amount!.Value.GetValueOrDefault());
            }
            else
            {
                // On a contradiction the transaction and the deposit are both flagged, and the
                // wallet is left untouched.
                bankTransaction!.ChangeState(TransactionState.Contradiction);
                deposit!.Contradiction();
            }

            // One save writes the new parameters, both state changes and the wallet balance
            // together before the commit.
            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (BadRequestException ex)
        {
            // On a BadRequestException the message is stored as an Errors parameter, both records
            // are marked failed, and the result is committed without rethrowing.
            await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Errors", ex.Message, bankTransaction!));

            bankTransaction!.ChangeState(TransactionState.Failed);
            deposit!.Fail();

            await _bankTransactionService.UpdateAsync(bankTransaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Other exceptions are logged, rolled back and swallowed, so the caller still receives
            // the redirect URL.
            _logger.LogError(ex, ex.Message);
            await transaction.RollbackAsync(cancellationToken);
        }

        return _settings.PaymentSetting.RedirectUrl!.Replace("{transaction-id}", bankTransaction!.Id.ToString());
    }

    /// <summary>
    /// The caller supplies the deposit and bank transaction. There is no provider call and no
    /// contradiction check, so they are marked successful and the wallet is credited inside one
    /// transaction.
    /// </summary>
    public async Task VerifyDirectDebitAsync(DepositCurrencyTransactionRequest deposit, BankTransaction bankTransaction, string description, CancellationToken cancellationToken)
    {
        var userFiatWallet = await _userFiatWallets.FirstOrDefaultAsync(c => c.UserId == bankTransaction!.UserId);

        if (userFiatWallet is null)
        {
            _logger.LogError("Deposit reguest wallet not found for {UserId}", bankTransaction!.UserId);
            throw new NotFoundException("آدرس کیف پول شما پیدا نشد، با پشتیبانی در تماس باشید...");
        }

        // The user is loaded only to confirm it exists. A missing user throws before the
        // transaction begins.
        var user = await _userManager.Users.FirstOrDefaultAsync(u => u.Id == bankTransaction!.UserId);
        if (user is null)
            throw new NotFoundException(Pakages.ApiResponses.ResponseMessageId.GetUserInfoFailed);


        var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Successful", "پرداخت با موفقیت انجام شد.", bankTransaction!));

            bankTransaction!.ChangeState(TransactionState.Successful);
            deposit.Successful();
            // As in card verification, a null inner amount credits 0.
            userFiatWallet.Wallet.IncreaseInventory(bankTransaction.Amount!.Value.GetValueOrDefault());

            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (BadRequestException ex)
        {
            // On a BadRequestException the error is recorded, both records are marked failed, and
            // the change is saved and committed without rethrowing.
            await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Errors", ex.Message, bankTransaction!));

            bankTransaction!.ChangeState(TransactionState.Failed);
            deposit!.Fail();

            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any other exception is logged and rolled back and does not reach the caller.
            _logger.LogError(ex, ex.Message);
            await transaction.RollbackAsync(cancellationToken);
        }
    }
}
