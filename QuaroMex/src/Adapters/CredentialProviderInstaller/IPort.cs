namespace QuaroMex.Adapters.CredentialProviderInstaller {
    /// <summary>
    /// Install and removal entry points for the credential provider.
    /// </summary>
    internal interface IPort {
        void Install();
        bool Uninstall();
    }
}
