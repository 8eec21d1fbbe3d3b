/*
 * Contract for inquiries to an external service. The Validate methods report whether a mobile
 * number, card or IBAN matches a national ID (and a birth date). CardToIbanAsync looks up a card's
 * IBAN, and GetAuthorizationAsync supplies the access token.
 */
using Sydavo.Dtos.Accounts.Jibits;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.ExternalServices.InformationValidations;

public interface IInformationValidationProvider
{
    Task<bool> ValidateMobileNumberByNationalIdAsync(string nationalId, string mobile, CancellationToken cancellationToken);
    Task<bool> ValidateCardByNationalIdAndBirthDateAsync(string nationalId, string cardNumber, DateTime birthDate, CancellationToken cancellationToken);
    Task<bool> ValidateIbanByNationalIdAndBirthDateAsync(string nationalId, string iban, DateTime birthDate, CancellationToken cancellationToken);
    Task<JibitCardToIban?> CardToIbanAsync(string cardNumber, CancellationToken cancellationToken);
    Task<string> GetAuthorizationAsync(CancellationToken cancellationToken);
}
