namespace QuaroMex.Entities {
    /// <summary>
    /// Carries sign-in request data: domain sign-in flag and session id.
    /// </summary>
    public class OperatingSystemLogInRequestPayload {
        public bool IsDomainLogInEnabled { get; set; }
        public int SessionId { get; set; }
    }
}
