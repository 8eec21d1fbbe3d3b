/*
 * Serves loyalty information for the signed-in user under api/v2/loyalties. Both actions first
 * require a user in ApplicationContext and a profile from IAccountService for that user's id, and
 * throw UnauthorizedException if either is absent. The general endpoint fills its result with the
 * profile's full name and otherwise constant values. The payment-method endpoint loads a loyalty
 * setting record and maps it for the requested PaymentMethod.
 */
using Sydavo.Contracts.Accounts;
using Sydavo.Contracts.Loyalties;
using Sydavo.Dtos.Loyalties;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.Loyalties;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.Loyalties
{
    [Route("api/v2/loyalties")]
    [ApiController]
    [Authorize]
    public class LoyaltyController : SydavoBaseController
    {
        private readonly IAccountService _accountService;
        private readonly IUserLoyaltySettingService _userLoyaltySettingService;

        public LoyaltyController(IApplicationContextFactory applicationContextFactory,
           ILogger<LoyaltyController> logger,
           IAccountService accountService, IUserLoyaltySettingService userLoyaltySettingService)
           : base(applicationContextFactory, logger)
        {
            _accountService = accountService;
            _userLoyaltySettingService = userLoyaltySettingService;
        }

        /// <summary>
        /// Only FullName depends on the caller. Level Advanced and the Persian limit, volume and
        /// next-level strings are the same for every user.
        /// </summary>
        [HttpGet]
        public async Task<GetLoyaltyInformationDto> GetAsync(CancellationToken cancellationToken)
        {
            var user = ApplicationContext?.UserInfo ?? throw new UnauthorizedException(ResponseMessageId.LoginErrorUserNotLogin);
            var profile = await _accountService.GetProfileAsync(user.Id, cancellationToken);
            // A user whose profile cannot be found is treated as not logged in rather than as not
            // found.
            if (profile == null) throw new UnauthorizedException(ResponseMessageId.LoginErrorUserNotLogin);
            return new GetLoyaltyInformationDto
            {
                FullName = profile.GetFullName(),
                DailyDeposit = "نامحدود",
                Level = LoyaltyLevel.Advanced,
                DailyWithdraw = "100 میلیون تومان",
                DealVolume = "کمتر از 100 میلیون تومان",
                ToNextLevel = "35 میلیون تومان"
            };
        }

        /// <summary>
        /// Routing separates this overload from the parameterless GetAsync, and the payment-method
        /// path segment is bound to the PaymentMethod enum.
        /// </summary>
        [HttpGet("payment-method/{paymentMethod}")]
        public async Task<PaymentMethodOptionDto> GetAsync(PaymentMethod paymentMethod, CancellationToken cancellationToken)
        {
            var user = ApplicationContext?.UserInfo ?? throw new UnauthorizedException(ResponseMessageId.LoginErrorUserNotLogin);
            var profile = await _accountService.GetProfileAsync(user.Id, cancellationToken);
            if (profile == null) throw new UnauthorizedException(ResponseMessageId.LoginErrorUserNotLogin);
            // The setting is matched where its Id equals the user's Id. No match raises
            // NotFoundException with a literal Persian message.
            var detail = await _userLoyaltySettingService.GetAsync(c => c.Id == user.Id, cancellationToken);
            if (detail == null) throw new NotFoundException($"تنظیماتی برای نحوه پرداخت شما وجود ندارد، با مدیریت تماس بگیرید.");
            // The requested payment method goes to the mapper together with the setting record to
            // build the option DTO.
            return detail.ToPaymentMethodOptionUserModel(paymentMethod);
        }
    }
}
