/*
 * Adds a user's bank account only after the owning user passes a chain of checks, then fills in
 * the account's IBAN before handing it to the base service. The user is loaded through the
 * identity user manager, and the card is validated and converted to an IBAN through the
 * information validation provider. Any failed check throws, so base.AddAsync is never reached.
 */
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.ExternalServices.InformationValidations;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Exceptions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.UserBankAccounts
{
    public class UserBankAccountService : BaseService<UserBankAccount, Guid, UserBankAccountService>, IUserBankAccountService
    {
        private readonly UserManager<SydavoUser> _userManager;
        private readonly IInformationValidationProvider _informationValidationProvider;

        public UserBankAccountService(ApplicationDbContext dbContext,
                                      ILogger<UserBankAccountService> logger,
                                      UserManager<SydavoUser> userManager,
                                      IInformationValidationProvider informationValidationProvider) : base(dbContext, logger)
        {
            _userManager = userManager;
            _informationValidationProvider = informationValidationProvider;
        }

        public override async Task AddAsync(UserBankAccount userBankAccount, CancellationToken cancellationToken)
        {
            // The user is found by the UserId already on the incoming account, so the caller must
            // set it beforehand. No match is reported as an UnauthorizedException rather than as a
            // missing record.
            var user = await _userManager.Users.FirstOrDefaultAsync(c => c.Id == userBankAccount.UserId);

            if (user == null)
            {
                throw new UnauthorizedException("مجددا وارد شود...");
            }

            // The four confirmation flags are tested in a fixed order, and only the first one that
            // is false produces its ForbiddenException.
            if (!user.ConfirmPersonalInfo)
            {
                throw new ForbiddenException("اطلاعات شخصی شما هنوز احراز نشده است، لطفا ابتدا احراز هویت را انجام دهید...");
            }

            if (!user.ConfirmRules)
            {
                throw new ForbiddenException("شما هنوز قوانین پول شویی را تایید نکرده اید...");
            }

            if (!user.ConfirmDocuments)
            {
                throw new ForbiddenException("اسناد هویتی شما هنوز بارگزاری نشده است...");
            }

            if (!user.AdminConfirmDocuments)
            {
                throw new ForbiddenException("اسناد هویتی شما هنوز تایید نشده است...");
            }

            // The card must match the user's national code and birth date before any IBAN lookup
            // is made.
            if (!await _informationValidationProvider.ValidateCardByNationalIdAndBirthDateAsync(user.NationalCode, userBankAccount.CardNumber.Value, user.BirthDate.Value, cancellationToken))
            {
                throw new ForbiddenException("کارت بانکی با اطلاعات شخصی شما (کد ملی و تاریخ تولد) همخوانی ندارد...");
            }

            var cardToIbanInfo = await _informationValidationProvider.CardToIbanAsync(userBankAccount.CardNumber.Value, cancellationToken);

            // The IBAN comes from the provider's card lookup, while the bank passed with it is the
            // account's own Bank value, unchanged.
            userBankAccount.SetIban(cardToIbanInfo.Value.IbanInfo.Iban, userBankAccount.Bank);

            await base.AddAsync(userBankAccount, cancellationToken);
        }
    }
}
