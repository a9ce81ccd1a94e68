/*
 * Identifies a deleted temporary user by SID, domain and user name.
 */
namespace QuaroMex.Entities
{
    public class TemporaryUserDeletedPayload
    {
        public string Sid { get; set; }

        public string Domain { get; set; }

        public string Username { get; set; }
    }
}
