/*
 * Request and response shapes for registration, one-time-password results, identity details and
 * the verification flags of an account.
 */
namespace Sydavo.Dtos.Accounts;

public class RegisterDto
{
    public string PhoneNumber { get; set; }

    public string Password { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }
}

public class OTPResultDto
{
    public string TempToken { get; set; }

    public int TTL { get; set; }
}

public class VerificationInformationDto
{
    public string NationalCode { get; set; }

    public DateTime BirthDate { get; set; }
}

/// <summary>
/// Each flag reports one verification step on its own; admin confirmation of documents is tracked
/// apart from ConfirmDocuments.
/// </summary>
public class VerificationStateDto
{
    public bool ConfirmPhoneNumber { get; set; }

    public bool ConfirmPersonalInfo { get; set; }

    public bool ConfirmRules { get; set; }

    public bool HasSelfieImage { get; set; }

    public bool HasSelfieVideo { get; set; }

    public bool ConfirmDocuments { get; set; }

    public bool AdminConfirmDocuments { get; set; }
}
