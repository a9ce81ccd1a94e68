/*
 * Name and domain of the user tied to a UAC event, set by the constructor.
 */
namespace QuaroMex.Entities
{
    public class UacUser
    {
        public string Name;
        public string Domain;

        public UacUser(string name, string domain)
        {
            Name = name;
            Domain = domain;
        }
    }
}
