/*
 * Lets an authenticated user list, view, add and soft-delete their own bank cards. Each action
 * first requires user info in the application context, then filters by that user's id and skips
 * soft-deleted rows. Adding a card resolves the bank from the card's first six digits. It also
 * rejects a card number that is already registered.
 */
using Sydavo.Contracts.Banks;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Dtos.UserBankAccounts;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.UserBankAccounts;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.UserBankAccounts;

[Route("api/v2/users/bank-accounts")]
[ApiController]
[Authorize]
public class UserBankAccountController : SydavoBaseController
{
    private readonly IUserBankAccountService _userBankAccountService;
    private readonly IBankService _bankService;

    public UserBankAccountController(
        IApplicationContextFactory applicationContextFactory,
        ILogger<UserBankAccountController> logger,
        IUserBankAccountService userBankAccountService,
        IBankService bankService) : base(applicationContextFactory, logger)
    {
        _userBankAccountService = userBankAccountService;
        _bankService = bankService;
    }

    [HttpGet]
    public async Task<IEnumerable<GetUserBankAccountDto>> GetAsync(CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;

        // The Bank type argument and the c => c.Bank selector are passed with the filter so each
        // account comes back together with its related bank for the mapper.
        var bankAccounts = await _userBankAccountService
         .GetListAsync<Domains.Banks.Bank>(
             c => c.UserId == userId && !c.IsDeleted, c => c.Bank, cancellationToken);

        return bankAccounts.ToUserModel();
    }

    [HttpGet("{id}")]
    public async Task<GetUserBankAccountDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;

        var bankAccount = await _userBankAccountService.GetAsync<Domains.Banks.Bank>(
                        c => c.UserId == userId && c.Id == id && !c.IsDeleted, c => c.Bank, cancellationToken);

        return bankAccount.ToUserModel();
    }

    [HttpPost]
    public async Task CreateAsync(CreateUserBankAccountDto model, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;
        // Finds a non-deleted bank whose CardFormats values include the card's first six
        // characters; for example, 1234561111222233 matches a format of 123456. A card number
        // shorter than six characters makes Substring throw before any lookup happens.
        var bank = await _bankService.GetAsync(b =>
               b.CardFormats.Select(c => c.Value).Contains(model.CardNumber.Substring(0, 6)) && !b.IsDeleted, cancellationToken);

        if (bank == null)
            throw new NotFoundException("بانک انتخاب نشده است...");

        // The duplicate check covers every user's non-deleted accounts, so a card held by anyone
        // yields ConflictException. A soft-deleted card can be added again.
        var hasBankAccountNumber = await _userBankAccountService.GetAsync(c => c.CardNumber.Value == model.CardNumber && !c.IsDeleted,
            cancellationToken);

        if (hasBankAccountNumber != null)
            throw new ConflictException("این شماره کارت قبلا ثبت شده است...");

        // The ?. chain makes userId nullable, so .Value unwraps it after the UserInfo check above.
        await _userBankAccountService.AddAsync(model.ToEntity(bank, userId.Value), cancellationToken);
    }
    /// <summary>
    /// The template is empty, so id binds from the query string, and only an account owned by the
    /// caller is found.
    /// </summary>
    [HttpDelete]
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        if (ApplicationContext?.UserInfo == null)
            throw new UnauthorizedException();

        var userId = ApplicationContext?.UserInfo?.Id;


        var bankAccount = await _userBankAccountService.GetAsync(c => c.Id == id && c.UserId == userId && !c.IsDeleted, cancellationToken);

        if (bankAccount == null)
            throw new NotFoundException("این حساب بانکی وجود ندارد");

        // Marks the account as deleted instead of removing it, which is why every query here
        // filters on !IsDeleted.
        await _userBankAccountService.SoftDeleteAsync(bankAccount, cancellationToken);
    }
}
