/*
 * A Windows session: numeric id, user and domain names, status and window station name.
 */
namespace QuaroMex.Entities
{
    public class Session
    {
        public int Id { get; set; }

        public string UserName { get; set; }

        public string DomainName { get; set; }

        public string Status { get; set; }

        public string WindowStationName { get; set; }
    }
}
