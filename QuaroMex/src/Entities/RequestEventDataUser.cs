/*
 * A user given by domain and name.
 */
namespace QuaroMex.Entities
{
    public class RequestEventDataUser
    {
        public string Domain { get; set; }

        public string Name { get; set; }
    }
}
