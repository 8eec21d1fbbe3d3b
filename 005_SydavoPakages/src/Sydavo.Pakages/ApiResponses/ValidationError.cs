/*
 * One field-level error, listed in an AppException's Errors and returned in error responses.
 */
namespace Sydavo.Pakages.ApiResponses;

public record ValidationError(string Field, string Message);
