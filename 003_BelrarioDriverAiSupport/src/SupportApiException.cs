/*
 * Carries the HTTP status code of a failed support request as Status.
 */
namespace Belrario.Driver.AiSupport
{
    internal sealed class SupportApiException : System.Exception
    {
        internal int Status { get; private set; }
        internal SupportApiException(int status) : base("Support request failed.") { Status = status; }
    }
}
