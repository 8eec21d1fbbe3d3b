/*
 * Sends free-text SMS and templated verification codes, each reporting success as a bool.
 */
using System.Threading.Tasks;

namespace Sydavo.ExternalServices.SMS;

public interface ISMSProvider
{
    Task<bool> SendAsync(string mobileNumber, string message);
    Task<bool> SendVerifySmsAsync(string mobileNumber, string code);
}
