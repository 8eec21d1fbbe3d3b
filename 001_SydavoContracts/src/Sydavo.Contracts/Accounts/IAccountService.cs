/*
 * Declares asynchronous account operations: reading, listing and updating SydavoUser profiles;
 * logout; a phone-number one-time-password exchange; token creation; registration; and a
 * verification sequence built from information, rules, selfie image and video uploads, documents
 * and a per-file admin check. Every member returns a Task and takes a CancellationToken. The
 * interface fixes only signatures, so call order and storage belong to implementations.
 */
using Sydavo.Domains.Accounts;
using Sydavo.Dtos.Accounts;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.Accounts
{
    public interface IAccountService
    {
        Task<SydavoUser> GetProfileAsync(Guid id, CancellationToken cancellationToken);

        Task<List<SydavoUser>> GetAllAsync(CancellationToken cancellationToken);

        Task<bool> UpdateProfileAsync(SydavoUser user, CancellationToken cancellationToken);

        /// <summary>
        /// userId is nullable, so implementations must accept a call with no user id.
        /// </summary>
        Task<bool> LogoutAsync(Guid? userId, CancellationToken cancellationToken);

        Task<OTPResultDto> RequestOTPAsync(string phoneNumber, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike most members here it returns the SydavoUser itself rather than a bool.
        /// </summary>
        Task<SydavoUser> ConfirmPhoneNumberOTP(string tempToken, string confirmationCode, CancellationToken cancellationToken);

        Task<string> GetTokenAsync(SydavoUser user, CancellationToken cancellationToken);

        Task<int> GetTTLOTPAsync(string phoneNumber, CancellationToken cancellationToken);

        Task<SydavoUser> RegisterAsync(RegisterDto model, CancellationToken cancellationToken);


        Task<bool> VerifyInformationAsync(Guid userId, VerificationInformationDto model, CancellationToken cancellationToken);

        Task<bool> VerifyRuleAsync(Guid userId, CancellationToken cancellationToken);

        /// <summary>
        /// The upload arrives as an ASP.NET Core IFormFile, and a bool is the only outcome the
        /// contract reports.
        /// </summary>
        Task<bool> UploadSelfieImageFileAsync(IFormFile file, Guid userId, CancellationToken cancellationToken);

        Task<bool> UploadSelfieVideoFileAsync(IFormFile file, Guid userId, CancellationToken cancellationToken);

        Task<bool> VerifyDocumentsAsync(Guid userId, CancellationToken cancellationToken);

        Task<bool> AdminVerifyFileAsync(Guid userId, ConfirmationFileType fileType, CancellationToken cancellationToken);

        Task<VerificationStateDto> GetVerificationStateAsync(Guid userId, CancellationToken cancellationToken);

    }
}
