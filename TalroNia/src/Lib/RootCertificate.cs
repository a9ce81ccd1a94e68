namespace TalroNia.Lib
{
    /// <summary>
    /// A root certificate as the server lists it: allowed or disallowed, matched by thumbprint.
    /// </summary>
    public class RootCertificate
    {
        public string Id { get; set; }
        public bool Allowed { get; set; }
        public string Thumbprint { get; set; }
    }
}
