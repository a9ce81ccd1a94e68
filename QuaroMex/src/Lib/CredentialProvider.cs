namespace QuaroMex.Lib
{
    public static class CredentialProvider
    {
        /// <summary>
        /// COM class identifier string for the credential provider; keep it matching its
        /// registration.
        /// </summary>
        public const string Clsid = "00006D50-0000-0000-B090-00006B0B0000";
    }
}
