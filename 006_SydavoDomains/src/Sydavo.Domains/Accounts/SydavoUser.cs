/*
 * Identity user with personal details and confirmation flags for the user and for an admin, plus
 * the selfie file types.
 */
using Microsoft.AspNetCore.Identity;

namespace Sydavo.Domains.Accounts;

public class SydavoUser : IdentityUser<Guid>
{
    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? NationalCode { get; set; }

    public DateTime? BirthDate { get; set; }

    public bool ConfirmPersonalInfo { get; set; }

    public bool ConfirmRules { get; set; }

    public string? SelfieImagePath { get; set; }

    public string? SelfieVideoPath { get; set; }

    public bool ConfirmDocuments { get; set; }

    public bool AdminConfirmSelfieImage { get; set; }

    public bool AdminConfirmSelfieVideo { get; set; }

    public bool AdminConfirmDocuments { get; set; }

    /// <summary>
    /// Trim removes the gap when a name part is missing; with both parts null the result is empty.
    /// </summary>
    public string GetFullName() => $"{FirstName} {LastName}".Trim();
}

public enum ConfirmationFileType
{
    SelfieImage,
    SelfieVideo
}
