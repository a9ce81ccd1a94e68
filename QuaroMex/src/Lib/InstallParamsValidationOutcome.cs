namespace QuaroMex.Lib
{
    /// <summary>
    /// Outcome of exact install-parameter trust verification.
    /// </summary>
    public enum InstallParamsValidationOutcome
    {
        /// <summary>
        /// Implicit values 0, 1, 2; reordering members changes any stored integers.
        /// </summary>
        Valid,
        Invalid,
        Inconclusive
    }
}
