/*
 * Shared DTO pieces: a base class carrying the caller's user id, a generic code-plus-data
 * verification wrapper, and enum group listings.
 */
using System.Text.Json.Serialization;

namespace Sydavo.Dtos.Commons;

public abstract class BaseUserDto
{
    /// <summary>
    /// JsonIgnore keeps UserId out of both serialization and deserialization, so a request body
    /// cannot set it; code fills it through SetUserId.
    /// </summary>
    [JsonIgnore]
    public Guid? UserId { get; set; }

    public void SetUserId(Guid userId) => UserId = userId;
}

public class VerificationDto<T>
{
    public string Code { get; set; }

    public DateTime DateTime { get; set; }

    public T Data { get; set; }
}

public class VerificationResponseDto
{
    public string TempToken { get; set; }
}

public class EnumGroupsDto
{
    public int GroupCode { get; set; }

    public string EnglishGroupName { get; set; }

    public string PersianGroupName { get; set; }

    public List<EnumResultsDto> Data { get; set; }
}

public class EnumResultsDto
{
    public int Code { get; set; }

    public string PersianName { get; set; }

    public string EnglishName { get; set; }
}
