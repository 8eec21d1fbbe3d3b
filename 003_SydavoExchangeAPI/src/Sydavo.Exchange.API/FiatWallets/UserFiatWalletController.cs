/*
 * Returns the signed-in user's fiat wallet from api/v2/wallets/fiats, with authentication required
 * at class level. The action reads the user id from ApplicationContext and asks
 * IUserFiatWalletService for that user's wallet that is not soft-deleted. It then maps the wallet
 * with ToUserModel. A missing user context becomes UnauthorizedException, and a missing wallet
 * becomes NotFoundException.
 */
using Sydavo.Contracts.FiatWallets;
using Sydavo.Dtos.UserFiatWallets;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.FiatWallets;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.FiatWallets
{
    [Route("api/v2/wallets/fiats")]
    [ApiController]
    [Authorize]
    public class UserFiatWalletController : SydavoBaseController
    {
        private readonly IUserFiatWalletService _userFiatWalletService;

        public UserFiatWalletController(IApplicationContextFactory applicationContextFactory,
            ILogger<UserFiatWalletController> logger,
            IUserFiatWalletService userFiatWalletService)
            : base(applicationContextFactory, logger)
        {
            _userFiatWalletService = userFiatWalletService;
        }



        [HttpGet]
        public async Task<GetUserFiatWalletDto> GetAllAsync(CancellationToken cancellationToken)
        {
            // Throws UnauthorizedException when either ApplicationContext or its UserInfo is null,
            // so the lines below run only with a user present.
            var user = ApplicationContext?.UserInfo ?? throw new UnauthorizedException(ResponseMessageId.LoginErrorUserNotLogin);
            var userId = ApplicationContext?.UserInfo?.Id;
            // IsDeleted == false excludes soft-deleted wallets, and userId is compared as read
            // from the context.
            var userFiatWallet = await _userFiatWalletService.GetAsync(c => c.IsDeleted == false && c.UserId == userId, cancellationToken);
            // No wallet for the user is reported as NotFoundException with a literal Persian
            // message.
            if (userFiatWallet is null)
                throw new NotFoundException("کیف پول وجود ندارد...");
            return userFiatWallet.ToUserModel();
        }
    }
}
