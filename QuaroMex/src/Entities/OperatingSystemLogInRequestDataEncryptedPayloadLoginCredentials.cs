/*
 * A user name and password pair for an OS log-in request.
 */
namespace QuaroMex.Entities
{
    public class OperatingSystemLogInRequestDataEncryptedPayloadLoginCredentials
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
